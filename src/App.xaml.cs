using System.Windows;

namespace DnsNsCheckerWpf
{
    public partial class App : Application
    {
    }
}
