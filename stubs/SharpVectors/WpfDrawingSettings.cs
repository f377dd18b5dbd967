// Stands in for the SharpVectors library: the settings that FileSvgReader reads numbers with.
using System.Globalization;

namespace SharpVectors.Renderers.Wpf
{
    public class WpfDrawingSettings
    {
        public CultureInfo CultureInfo { get; set; }

        public CultureInfo NeutralCultureInfo
        {
            get { return CultureInfo.InvariantCulture; }
        }
    }
}
