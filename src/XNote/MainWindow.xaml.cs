/*
 * Sends the text in the input box to a remote translation service and shows the reply. Both
 * language pickers are filled from one table of display names and codes. A translate click reads
 * the chosen codes, builds a JSON body, signs a fixed layout of headers with HMAC-SHA1 and reads
 * the translated string from the response. One HttpClient serves every request and is disposed
 * when the window closes; a separate button toggles whether the window stays above others.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace XNote
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Display names mapped to the language codes the service expects; the pickers list entries
        /// in enumeration order, and the defaults below select by index.
        /// </summary>
        private readonly Dictionary<string, string> _languages = new()
        {
            { "自动", "auto" },
            { "中文", "zh" },
            { "英语", "en" }
        };

        private readonly HttpClient _client = new();
        /// <summary>
        /// Mirrors the window's Topmost property so the button can flip it and relabel itself.
        /// </summary>
        private bool _isTopmost = false;

        
        public MainWindow()
        {
            InitializeComponent();
            // Must run after InitializeComponent, which creates the combo boxes it fills.
            InitializeComboBoxes();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            _client.Dispose(); // 释放HttpClient
        }
        /// <summary>
        /// Each picker gets its own ComboBoxItem per entry because a WPF element can have only one
        /// parent. Tag holds the code that TranslateTextAsync reads back.
        /// </summary>
        private void InitializeComboBoxes()
        {
            foreach (var language in _languages)
            {
                SourceLanguageComboBox.Items.Add(new ComboBoxItem
                {
                    Content = language.Key,
                    Tag = language.Value
                });

                TargetLanguageComboBox.Items.Add(new ComboBoxItem
                {
                    Content = language.Key,
                    Tag = language.Value
                });
            }

            SourceLanguageComboBox.SelectedIndex = 0;
            // Index 0 is the automatic entry for the source; index 1 picks the second entry as the
            // target.
            TargetLanguageComboBox.SelectedIndex = 1;
        }

        private void TopmostButton_Click(object sender, RoutedEventArgs e)
        {
            _isTopmost = !_isTopmost;
            Topmost = _isTopmost;
            TopmostButton.Content = _isTopmost ? "取消顶层" : "设置为顶层";
        }

        /// <summary>
        /// Being async void, this handler must catch everything itself. Blank or whitespace-only
        /// input stops before any network call. Connection failures hit the first catch; error
        /// statuses and malformed replies thrown by TranslateTextAsync reach the second.
        /// </summary>
        private async void TranslateButton_Click(object sender, RoutedEventArgs e)
        {
            string inputText = InputText.Text;
            if (string.IsNullOrWhiteSpace(inputText))
            {
                MessageBox.Show("请输入要翻译的文本");
                return;
            }

            try
            {
                string translatedText = await TranslateTextAsync(inputText);
                OutputText.Text = translatedText;
            }
            catch (HttpRequestException hre)
            {
                MessageBox.Show("网络请求失败: " + hre.Message);
            }
            catch (Exception ex)
            {
                MessageBox.Show("翻译失败: " + ex.Message);
            }
        }

        private async Task<string> TranslateTextAsync(string text)
        {
            // With no selection, the codes fall back to auto and zh.
            string sourceLang = (SourceLanguageComboBox.SelectedItem as ComboBoxItem)?.Tag.ToString() ?? "auto";
            string targetLang = (TargetLanguageComboBox.SelectedItem as ComboBoxItem)?.Tag.ToString() ?? "zh";
            const string accessKeyId = "<Your accesskey id>";
            const string accessKeySecret = "<Your accesskey srcret> ";
            // XNOTE_TRANSLATE_URL, when set, points the request at another address, such as a local
            // stand-in for the service.
            string host = Environment.GetEnvironmentVariable("XNOTE_TRANSLATE_URL") ?? "http://mt.cn-hangzhou.aliyuncs.com/api/translate/web/general";
            // RFC 1123 format; the same string is signed and sent as the Date header, so the two
            // always match.
            string date = DateTime.UtcNow.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

            string method = "POST";
            // JsonEncodedText escapes quotes and newlines in the user's text so the body stays
            // valid JSON.
            string body = $@"{{
                ""FormatType"": ""text"",
                ""SourceLanguage"": ""{sourceLang}"",
                ""TargetLanguage"": ""{targetLang}"",
                ""SourceText"": ""{JsonEncodedText.Encode(text)}"",
                ""Scene"": ""general""
            }}";

            // Hashes the exact body string that is sent, so the body must not change after this
            // line.
            string contentMd5 = ComputeMd5(body);
            string contentType = "application/json; charset=utf-8";
            string accept = "application/json";
            string signatureNonce = Guid.NewGuid().ToString();
            string signatureMethod = "HMAC-SHA1";
            string signatureVersion = "2019-01-02";
            string uriPath = "/api/translate/web/general";

            // The service rebuilds this exact sequence of lines from the received headers. Any
            // change to a header value, or to the order, without a matching change here
            // invalidates the signature.
            string canonicalizedHeaders = $"{method}\n{accept}\n{contentMd5}\n{contentType}\n{date}\nx-acs-signature-method:{signatureMethod}\nx-acs-signature-nonce:{signatureNonce}\nx-acs-version:{signatureVersion}\n";
            string stringToSign = canonicalizedHeaders + uriPath;
            string signature = ComputeSignature(stringToSign, accessKeySecret);

            // StringContent yields the header application/json; charset=utf-8, which equals the
            // signed contentType.
            var content = new StringContent(body, Encoding.UTF8, "application/json");
            content.Headers.Add("Content-MD5", contentMd5);

            var request = new HttpRequestMessage(HttpMethod.Post, host)
            {
                Content = content
            };
            request.Headers.Add("Authorization", $"acs {accessKeyId}:{signature}");
            request.Headers.Add("Date", date);
            request.Headers.Add("Accept", accept);
            request.Headers.Add("Host", "mt.cn-hangzhou.aliyuncs.com");
            request.Headers.Add("x-acs-signature-nonce", signatureNonce);
            request.Headers.Add("x-acs-signature-method", signatureMethod);
            request.Headers.Add("x-acs-version", signatureVersion);

            // No cancellation token, so a stalled call waits until the client's timeout.
            var response = await _client.SendAsync(request);

            if (response.IsSuccessStatusCode)
            {
                var responseContent = await response.Content.ReadAsStringAsync();
                Console.WriteLine($"Response: {responseContent}"); // Debugging line
                var jsonResponse = JsonSerializer.Deserialize<JsonElement>(responseContent);
                // A reply without Data.Translated throws KeyNotFoundException, which the caller
                // reports as a translation failure.
                return jsonResponse.GetProperty("Data").GetProperty("Translated").GetString();
            }
            else
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                throw new Exception($"API 请求失败: {response.StatusCode} - {errorContent}");
            }
        }

        /// <summary>
        /// A 16-byte digest encoded as 24 Base64 characters.
        /// </summary>
        private static string ComputeMd5(string input)
        {
            using (var md5 = MD5.Create())
            {
                byte[] inputBytes = Encoding.UTF8.GetBytes(input);
                byte[] hashBytes = md5.ComputeHash(inputBytes);
                return Convert.ToBase64String(hashBytes);
            }
        }

        /// <summary>
        /// The secret's UTF-8 bytes key the HMAC; the 20-byte result becomes 28 Base64 characters.
        /// </summary>
        private static string ComputeSignature(string stringToSign, string secret)
        {
            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(secret)))
            {
                byte[] hashBytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign));
                return Convert.ToBase64String(hashBytes);
            }
        }
    }
}
