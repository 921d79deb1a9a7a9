// Stand-in for the cloud machine-translation service that XNote calls. It checks the Content-MD5
// and the acs signature of a request as the service does, but does not translate: the reply's
// Data.Translated is the source text marked with the target language, e.g. "[en] 你好".
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

var app = WebApplication.Create(args);
// The placeholder secret that MainWindow.xaml.cs ships with, so that the two agree as shipped.
string accessKeySecret = app.Configuration["AccessKeySecret"] ?? "<Your accesskey srcret> ";
// Keeps the property names as written; MainWindow reads Data.Translated, not data.translated.
var jsonOptions = new JsonSerializerOptions();

app.MapPost("/api/translate/web/general", async (HttpRequest request) =>
{
    var buffer = new MemoryStream();
    await request.Body.CopyToAsync(buffer);
    byte[] body = buffer.ToArray();

    string contentMd5 = Convert.ToBase64String(MD5.HashData(body));
    if (request.Headers["Content-MD5"] != contentMd5)
    {
        return Results.Json(new { Message = "Content-MD5 does not match the body" }, jsonOptions, statusCode: 400);
    }

    // The same string that MainWindow signs, rebuilt from this request's own headers and path.
    string stringToSign = $"{request.Method}\n{request.Headers.Accept}\n{request.Headers["Content-MD5"]}\n{request.ContentType}\n{request.Headers.Date}\n" +
        $"x-acs-signature-method:{request.Headers["x-acs-signature-method"]}\n" +
        $"x-acs-signature-nonce:{request.Headers["x-acs-signature-nonce"]}\n" +
        $"x-acs-version:{request.Headers["x-acs-version"]}\n" +
        request.PathBase + request.Path;
    string signature = Convert.ToBase64String(HMACSHA1.HashData(Encoding.UTF8.GetBytes(accessKeySecret), Encoding.UTF8.GetBytes(stringToSign)));
    string authorization = request.Headers.Authorization.ToString();
    if (!authorization.StartsWith("acs ") || authorization.Substring(authorization.LastIndexOf(':') + 1) != signature)
    {
        return Results.Json(new { Message = "Signature does not match" }, jsonOptions, statusCode: 400);
    }

    using var json = JsonDocument.Parse(body);
    string targetLanguage = json.RootElement.GetProperty("TargetLanguage").GetString();
    string sourceText = json.RootElement.GetProperty("SourceText").GetString();
    return Results.Json(new { Data = new { Translated = $"[{targetLanguage}] {sourceText}" } }, jsonOptions);
});

app.Run();
