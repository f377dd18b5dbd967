using System.Windows;

namespace SvgViewerCs
{
    public class App : Application
    {
    }
}
