// Stands in for the SharpVectors library: reads a plain subset of SVG (g, path, rect, circle, ellipse,
// line, polyline, polygon with fill, stroke and stroke-width) into WPF drawings. Other elements are skipped.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;
using SharpVectors.Renderers.Wpf;

namespace SharpVectors.Converters
{
    /// <summary>
    /// Read opens the file, unzipping it when the name ends in .svgz, loads the XML with DTDs
    /// ignored, and passes the root to ReadGroup, which turns each g into a nested DrawingGroup and
    /// each shape into a GeometryDrawing painted with fill and stroke values that Properties hands
    /// down from parent to child.
    /// </summary>
    public class FileSvgReader
    {
        private readonly WpfDrawingSettings settings;

        public FileSvgReader(WpfDrawingSettings settings)
        {
            this.settings = settings;
        }

        public DrawingGroup Read(string path)
        {
            using (Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (path.EndsWith(".svgz", System.StringComparison.OrdinalIgnoreCase))
                {
                    using (GZipStream zStream = new GZipStream(stream, CompressionMode.Decompress))
                    {
                        return this.Read(zStream);
                    }
                }
                return this.Read(stream);
            }
        }

        public DrawingGroup Read(Stream stream)
        {
            var readerSettings = new XmlReaderSettings() { DtdProcessing = DtdProcessing.Ignore };
            using (XmlReader reader = XmlReader.Create(stream, readerSettings))
            {
                XElement root = XDocument.Load(reader).Root;
                return this.ReadGroup(root, this.Properties(root, new Dictionary<string, string>()));
            }
        }

        private DrawingGroup ReadGroup(XElement group, Dictionary<string, string> properties)
        {
            var drawing = new DrawingGroup();
            foreach (XElement element in group.Elements())
            {
                Dictionary<string, string> own = this.Properties(element, properties);
                // Transform attributes, viewBox and the root's width and height are ignored in
                // this stub, whereas SharpVectors applies them.
                if (element.Name.LocalName == "g")
                {
                    drawing.Children.Add(this.ReadGroup(element, own));
                    continue;
                }
                Geometry geometry = this.ReadGeometry(element);
                if (geometry != null)
                {
                    drawing.Children.Add(new GeometryDrawing(this.ReadBrush(own, "fill", "black"), this.ReadPen(own), geometry));
                }
            }
            return drawing;
        }

        private Geometry ReadGeometry(XElement element)
        {
            switch (element.Name.LocalName)
            {
                case "path":
                    return Geometry.Parse("F1" + (string)element.Attribute("d"));
                case "rect":
                    return new RectangleGeometry(new Rect(this.Number(element, "x"), this.Number(element, "y"), this.Number(element, "width"), this.Number(element, "height")));
                case "circle":
                    return new EllipseGeometry(new Point(this.Number(element, "cx"), this.Number(element, "cy")), this.Number(element, "r"), this.Number(element, "r"));
                case "ellipse":
                    return new EllipseGeometry(new Point(this.Number(element, "cx"), this.Number(element, "cy")), this.Number(element, "rx"), this.Number(element, "ry"));
                case "line":
                    return new LineGeometry(new Point(this.Number(element, "x1"), this.Number(element, "y1")), new Point(this.Number(element, "x2"), this.Number(element, "y2")));
                case "polyline":
                    return Geometry.Parse("F1M" + (string)element.Attribute("points"));
                case "polygon":
                    return Geometry.Parse("F1M" + (string)element.Attribute("points") + "Z");
                default:
                    return null;
            }
        }

        /// <summary>
        /// The parent's fill and stroke, overridden by the element's attributes and then by its style attribute.
        /// </summary>
        private Dictionary<string, string> Properties(XElement element, Dictionary<string, string> parent)
        {
            var properties = new Dictionary<string, string>(parent);
            foreach (string name in new[] { "fill", "stroke", "stroke-width" })
            {
                if (element.Attribute(name) != null)
                {
                    properties[name] = element.Attribute(name).Value;
                }
            }
            foreach (string declaration in ((string)element.Attribute("style") ?? "").Split(';'))
            {
                string[] pair = declaration.Split(':');
                if (pair.Length == 2)
                {
                    properties[pair[0].Trim()] = pair[1].Trim();
                }
            }
            return properties;
        }

        private Brush ReadBrush(Dictionary<string, string> properties, string name, string absent)
        {
            string value;
            if (!properties.TryGetValue(name, out value))
            {
                value = absent;
            }
            return value == "none" ? null : (Brush)new BrushConverter().ConvertFromInvariantString(value);
        }

        private Pen ReadPen(Dictionary<string, string> properties)
        {
            Brush brush = this.ReadBrush(properties, "stroke", "none");
            if (brush == null)
            {
                return null;
            }
            string width;
            return new Pen(brush, properties.TryGetValue("stroke-width", out width) ? double.Parse(width, this.settings.CultureInfo) : 1.0);
        }

        private double Number(XElement element, string name)
        {
            XAttribute attribute = element.Attribute(name);
            // A length with a unit such as px or a percentage throws here, while SharpVectors
            // accepts SVG length units.
            return attribute == null ? 0.0 : double.Parse(attribute.Value, this.settings.CultureInfo);
        }
    }
}
