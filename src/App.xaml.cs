using System.Windows;

namespace RalraTro
{
    public partial class App : Application
    {
    }
}
