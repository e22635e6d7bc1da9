using System.Windows;

namespace DnsNsCheckerWpf
{
    public partial class App : System.Windows.Application
    {
    }
}
