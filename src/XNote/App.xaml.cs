using System.Windows;

namespace XNote
{
    public partial class App : Application
    {
    }

}
