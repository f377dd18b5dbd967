// Stands in for the SharpVectors library: a canvas that shows one drawing at the drawing's size.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SharpVectors.Runtime
{
    public class SvgDrawingCanvas : Canvas
    {
        public void RenderDiagrams(DrawingGroup drawing)
        {
            this.Children.Clear();
            this.Children.Add(new Image() { Source = new DrawingImage(drawing) });
            Rect bounds = drawing.Bounds;
            if (!bounds.IsEmpty)
            {
                this.Width = bounds.Width;
                this.Height = bounds.Height;
            }
        }

        public void UnloadDiagrams()
        {
            this.Children.Clear();
        }
    }
}
