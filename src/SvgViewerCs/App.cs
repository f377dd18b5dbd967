using System.Windows;

namespace SvgViewerCs
{
    public partial class App : Application
    {
    }
}
