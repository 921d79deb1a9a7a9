using System.Windows;

namespace XNoet
{
    public partial class App : Application
    {
    }

}
