using System.Windows;

namespace ucplugin
{
    public partial class App : Application
    {
    }
}
