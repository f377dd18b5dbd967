/*
 * Displays an SVG or gzip-compressed SVG file in a custom-captioned WPF window, parsing it with
 * SharpVectors and drawing it on svgDrawingCanvas under one shared matrixTransform. Most openers
 * first call IsSvgz to pick a plain or GZipStream read path, then hand a read delegate to
 * OpenSvgFile, which resets the view and renders the result. Wheel zoom, left-drag panning and
 * right-drag rolling all post-multiply that same matrix. mousePositionBuf carries the drag mode
 * and last pointer position from the press handler through the move handler to the release
 * handler, and Message logs progress and errors newest-first into textBox.
 */
using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;

namespace SvgViewerCs
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    /// <see  cref="http://msdn.microsoft.com/ja-jp/library/system.drawing.imaging.imagecodecinfo(v=vs.110).aspx"/>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Drag state shared by the mouse handlers: null means no drag is active. It is also
        /// cleared whenever a new drawing is loaded, so a drag in progress cannot carry over to the
        /// new file.
        /// </summary>
        private PointContiner mousePositionBuf = null;

        public MainWindow()
        {
            InitializeComponent();
        }

        #region local method

        /// <summary>
        /// Keeps the caption in step with the window state: while maximized, only the restore
        /// button is visible and a 6-unit border is applied; otherwise only the maximize button is
        /// visible and the border is 0.
        /// </summary>
        private void fixStateStyle()
        {
            if (this.WindowState == System.Windows.WindowState.Maximized)
            {
                BorderThickness = new Thickness(6);
                buttonNormalize.Visibility = Visibility.Visible;
                buttonMaximize.Visibility = Visibility.Collapsed;
            }
            else
            {
                BorderThickness = new Thickness(0);
                buttonNormalize.Visibility = Visibility.Collapsed;
                buttonMaximize.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// svgファイルを読み込み、同封する。レンダリングを行う。
        /// </summary>
        /// <param name="path"></param>
        private void OpenSvgUseStream(string path)
        {
            // The check looks at the file's leading bytes, not its extension, so a compressed file
            // named .svg still goes down the decompressing path.
            if (IsSvgz(path))
            {
                Message(string.Format("[MainWindow.OpenSvgUseStream()] decompressed stream"));
                //gzip圧縮の解除を行い、開く。
                using (FileStream fsStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (GZipStream zStream = new GZipStream(fsStream, CompressionMode.Decompress))
                {
                    // OpenSvgFile runs inside the using blocks, so the reader consumes the stream
                    // before GZipStream and FileStream are disposed.
                    OpenSvgFile(fileReader => fileReader.Read(zStream));
                }
            }
            else
            {
                Message(string.Format("[MainWindow.OpenSvgUseStream()] plain stream"));
                //そのまま開く。
                using (FileStream fStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    OpenSvgFile(fileReader => fileReader.Read(fStream));
                }
            }
        }

        /// <summary>
        /// Copies the file, decompressed if needed, to a fresh temp file and lets SharpVectors read
        /// it by path instead of from a stream.
        /// </summary>
        private void OpenSvgUseTempFile(string path)
        {
            //ファイルを同封する。
            var tmpPath = Path.GetTempFileName();
            Message(string.Format("[MainWindow.OpenSvgUseTempFile()] tmp({0})", tmpPath));
            //gzip圧縮されているかで処理を分ける。
            if (IsSvgz(path))
            {
                Message(string.Format("[MainWindow.OpenSvgUseTempFile()] decompressed copy to tmp"));
                //gzip圧縮の解除を行いつつ同封する。
                using (FileStream fsStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (GZipStream zStream = new GZipStream(fsStream, CompressionMode.Decompress))
                using (FileStream fStream = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                {
                    // Copies in 1024-byte chunks until Read returns 0. Only readSize bytes of each
                    // chunk are written, so a short final read does not write stale buffer bytes.
                    var buffer = new byte[1024];
                    int readSize;

                    while ((readSize = zStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        fStream.Write(buffer, 0, readSize);
                    }
                }
            }
            else
            {
                Message(string.Format("[MainWindow.OpenSvgUseTempFile()] plain copy to tmp"));
                //そのまま同封する。
                using (FileStream fsStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (FileStream fStream = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                {
                    var buffer = new byte[1024];
                    int readSize;

                    while ((readSize = fsStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        fStream.Write(buffer, 0, readSize);
                    }
                }
            }
            // This call comes after the using blocks, so the temp file's write stream is already
            // closed and its data flushed when the reader opens the path.
            OpenSvgFile(fileReader => fileReader.Read(tmpPath));
        }

        /// <summary>
        /// Shared loader: the caller supplies how the FileSvgReader obtains the DrawingGroup (from
        /// a stream or a path), while this method owns resetting the view and rendering.
        /// </summary>
        private void OpenSvgFile(Func<FileSvgReader, System.Windows.Media.DrawingGroup> read)
        {
            // Clears any drag, sets zoom, pan and roll back to identity, and removes the previous
            // drawing before reading, so every file starts from an unrotated, unscaled view.
            mousePositionBuf = null;
            matrixTransform.Matrix = Matrix.Identity;
            svgDrawingCanvas.UnloadDiagrams();

            // 設定を調整してあとは通常通りのSVGファイル読み込みを行う
            var setting = new WpfDrawingSettings();
            // Uses the settings' neutral culture for parsing, so number handling does not follow
            // the user's locale.
            setting.CultureInfo = setting.NeutralCultureInfo;

            var fileReader = new FileSvgReader(setting);

            var image = read(fileReader);
            // When the read returns null, nothing is rendered. Because the old diagrams were
            // already unloaded, the canvas is left empty.
            if (image != null)
            {
                svgDrawingCanvas.RenderDiagrams(image);
            }
        }

        /// <summary>
        /// svgzかどうか判別
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private static bool IsSvgz(string path)
        {
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // A gzip stream begins with the bytes 31 and 139. ReadByte returns -1 at end
                    // of file, so a file shorter than two bytes yields false.
                    bool re = true;
                    //gzipのシグネチャチェック
                    re &= 31 == fs.ReadByte();
                    re &= 139 == fs.ReadByte();
                    return re;
                }
            }
            catch
            {
                // Any failure to open or read the file reports "not compressed"; the caller's own
                // open of the same path then surfaces the error.
                return false;
            }
        }

        /// <summary>
        /// svgファイル(パス)データを読み込みレンダリング
        /// </summary>
        /// <param name="path"></param>
        void OpenSvgStreamFromPath(string path, bool isSvgz = false)
        {
            // Here compression comes from the caller's flag, not from IsSvgz detection.
            if (isSvgz)
            {
                // Disposing the GZipStream also disposes the FileStream passed into it, so the
                // inner stream needs no using of its own.
                using(var sr = new GZipStream(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), CompressionMode.Decompress))
                {
                    OpenSvgStream(sr);
                }
            }
            else
            {
                using (FileStream fStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    OpenSvgStream(fStream);
                }
            }
        }

        /// <summary>
        /// Performs the same reset-then-render sequence as OpenSvgFile, but reads directly from an
        /// already opened stream.
        /// </summary>
        void OpenSvgStream(Stream stream)
        {
            mousePositionBuf = null;
            matrixTransform.Matrix = Matrix.Identity;
            svgDrawingCanvas.UnloadDiagrams();

            // 設定を調整してあとは通常通りのSVGファイル読み込みを行う
            var setting = new WpfDrawingSettings();
            setting.CultureInfo = setting.NeutralCultureInfo;

            var fileReader = new FileSvgReader(setting);
            var image = fileReader.Read(stream);
            if (image != null)
            {
                svgDrawingCanvas.RenderDiagrams(image);
            }
        }

        /// <summary>
        /// 度のようなメッセージかを指定するだけで不透明テキストボックスに経過を表示
        /// </summary>
        /// <param name="s"></param>
        private void Message(string s)
        {
            // The new entry goes first, so the newest message is at the top of the box.
            var buf = new StringBuilder();
            buf.AppendLine(string.Format("[{0}] {1}", DateTime.Now.ToString("yyyy/MM/dd hh:mm:ss.fff"), s));
            using (StringReader sr = new StringReader(textBox.Text))
            {
                // Copies up to 99 earlier lines after the new entry, which caps the log at 100
                // lines. When fewer lines exist, ReadLine returns null and an empty line is
                // appended in its place.
                for (int i = 0; i < 99; i++)
                {
                    buf.AppendLine(sr.ReadLine());
                }
            }
            textBox.Text = buf.ToString();
        }

        #endregion

        /// <summary>
        /// Calling fixStateStyle here as well as on StateChanged makes the caption buttons correct
        /// from the first display, before any state change occurs.
        /// </summary>
        private void window_Initialized(object sender, EventArgs e)
        {
            fixStateStyle();
        }

        private void window_StateChanged(object sender, EventArgs e)
        {
            fixStateStyle();
        }

        #region caption event handler

        private void CommandCloseCommand(object sender, RoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }

        private void CommandMaximizeWindow(object sender, RoutedEventArgs e)
        {
            SystemCommands.MaximizeWindow(this);
        }

        private void CommandMinimizeWindow(object sender, RoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }

        private void CommandRestoreWindow(object sender, RoutedEventArgs e)
        {
            SystemCommands.RestoreWindow(this);
        }

        #endregion

        #region menu event handler

        private void FileMenuOpen(object sender, RoutedEventArgs e)
        {
            var d = new Microsoft.Win32.OpenFileDialog();
            d.Filter = "all file|*|svg(svg, svgz)|*.svg;*.svgz";
            // FilterIndex is 1-based, so 2 preselects the svg/svgz entry rather than "all file".
            d.FilterIndex = 2;
            if (d.ShowDialog() == true)
            {
                var path = d.FileName;
                try
                {
                    // Any exception from reading or parsing is caught below and written to the
                    // log, so a bad file leaves the window running.
                    OpenSvgUseStream(path);
                    Message(string.Format("[MainWindow.FileMenuOpen()] loaded({0})", path));
                }
                catch (Exception ee)
                {
                    Message(string.Format("[MainWindow.FileMenuOpen()] {0}", ee.ToString()));
                    Message(string.Format("[MainWindow.FileMenuOpen()] faild...({0})", path));
                }
            }
        }

        #region old simple opener

        private void FileMenuOpenUseTempFile(object sender, RoutedEventArgs e)
        {
            var d = new Microsoft.Win32.OpenFileDialog();
            d.Filter = "all file|*|svg(svg, svgz)|*.svg;*.svgz";
            d.FilterIndex = 2;
            if (d.ShowDialog() == true)
            {
                var path = d.FileName;
                try
                {
                    OpenSvgUseTempFile(path);
                    Message(string.Format("[MainWindow.FileMenuOpenUseTempFile()] loaded({0})", path));
                }
                catch(Exception ee)
                {
                    Message(string.Format("[MainWindow.FileMenuOpenUseTempFile()] {0}", ee.ToString()));
                    Message(string.Format("[MainWindow.FileMenuOpenUseTempFile()] faild...({0})", path));
                }
            }
        }

        private void FileMenuOpenDirect(object sender, RoutedEventArgs e)
        {
            var d = new Microsoft.Win32.OpenFileDialog();
            d.Filter = "all file|*|svg(svg, svgz)|*.svg;*.svgz";
            d.FilterIndex = 2;
            if (d.ShowDialog() == true)
            {
                var path = d.FileName;
                try
                {
                    // Passes the path straight to SharpVectors with no gzip detection or copy
                    // step.
                    OpenSvgFile(fileReader => fileReader.Read(path));
                    Message(string.Format("[MainWindow.FileMenuOpenDirect()] loaded({0})", path));
                }
                catch (Exception ee)
                {
                    Message(string.Format("[MainWindow.FileMenuOpenDirect()] {0}", ee.ToString()));
                    Message(string.Format("[MainWindow.FileMenuOpenDirect()] faild...({0})", path));
                }
            }
        }

        #endregion

        /// <summary>
        /// Window.Topmostを切り替える。
        /// </summary>
        /// <see cref="http://www.atmarkit.co.jp/fdotnet/dotnettips/744displaysettingtopmost/displaysettingtopmost.html"/>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WindowMenuTopMost(object sender, RoutedEventArgs e)
        {
            // Flips the window's always-on-top state and mirrors the new value on the menu item's
            // check mark.
            this.Topmost = !this.Topmost;
            menuItemTopMost.IsChecked = this.Topmost;
        }

        private void HelpMenuVersion(object sender, RoutedEventArgs e)
        {
            // Logs the running assembly's name and version to the message box.
            var name = Assembly.GetExecutingAssembly().GetName();
            Message(string.Format("[MainWindow.HelpMenuVersion()] {0} {1}", name.Name, name.Version));
        }

        #endregion

        #region 拡大縮小マウスホイール処理

        /// <summary>
        /// 拡大縮小はマウスホイールを一定方向に回した回数で拡大縮小倍率を決める。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MouseEventZoomWheel(object sender, MouseWheelEventArgs e)
        {
            // A delta of 120 gives s = 1/3 and a factor v = 1.333; a delta of -120 gives v = 1 /
            // 1.333 = 0.75. One notch in and one notch out therefore cancel exactly.
            double s = e.Delta / 360.0;
            double v;
            if (s > 0.0)
            {
                v = 1.0 + s;
            }
            else if (s < 0.0)
            {
                // Dividing, rather than using 1 + s, keeps the factor positive for any delta, so
                // zooming out can never flip or collapse the drawing.
                v = 1.0 / (1.0 + Math.Abs(s));
            }
            else
            {
                v = 1.0;
            }

            Matrix matrix = this.matrixTransform.Matrix;

            Matrix m = Matrix.Identity;
            m.Scale(v, v);

            // The scale is appended after the existing transform and scales about the origin, so
            // earlier pan offsets are scaled along with the drawing.
            matrix = Matrix.Multiply(matrix, m);
            this.matrixTransform.Matrix = matrix;
            Message(string.Format("[SvgViewer.MouseEventZoomWheel()] delta({0}) s({1}({2}))", e.Delta, s, v));
        }

        /// <summary>
        /// マウス操作開始
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MouseEventStart(object sender, MouseButtonEventArgs e)
        {
            // Left button starts panning and right button starts rolling. Other buttons leave
            // mousePositionBuf unchanged.
            if (e.ChangedButton == MouseButton.Left)
            {
                this.mousePositionBuf = new PointContiner()
                {
                    PointType = PointContiner.PointTypes.Translation,
                    Value = e.GetPosition(this),
                };
                Mouse.OverrideCursor = Cursors.ScrollAll;
                Message(string.Format("[SvgViewer.MouseEventStart()] mousePositionBuf({0}, {1})", this.mousePositionBuf.Value.X, this.mousePositionBuf.Value.Y));
            }
            else if (e.ChangedButton == MouseButton.Right)
            {
                // The right button records the start point for rolling and shows a
                // horizontal-resize cursor, because only sideways motion is used.
                this.mousePositionBuf = new PointContiner()
                {
                    PointType = PointContiner.PointTypes.RotationRoll,
                    Value = e.GetPosition(this),
                };
                Mouse.OverrideCursor = Cursors.SizeWE;
                Message(string.Format("[SvgViewer.MouseEventStart()] mousePositionBuf({0}, {1})", this.mousePositionBuf.Value.X, this.mousePositionBuf.Value.Y));
            }
        }

        /// <summary>
        /// ドラッグ移動(拡大縮小回転)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MouseEventMoving(object sender, MouseEventArgs e)
        {
            if (this.mousePositionBuf != null)
            {
                Point p = e.GetPosition(this);
                switch (this.mousePositionBuf.PointType)
                {
                    case PointContiner.PointTypes.Translation:
                        {
                            #region 移動

                            // The offset since the previous move event, in window coordinates.
                            Point po = new Point(p.X - this.mousePositionBuf.Value.X, p.Y - this.mousePositionBuf.Value.Y);

                            Matrix matrix = this.matrixTransform.Matrix;

                            var t = new TranslateTransform();
                            t.X = po.X;
                            t.Y = po.Y;
                            // Appending the translation after the existing matrix moves the
                            // drawing by the same amount as the pointer, whatever zoom or roll is
                            // already applied.
                            matrix = Matrix.Multiply(matrix, t.Value);

                            this.matrixTransform.Matrix = matrix;

                            // Storing the current point makes each move apply only its incremental
                            // delta. Without it, the full distance from the press point would be
                            // added again on every event.
                            this.mousePositionBuf.Value = p;

                            Message(string.Format("[SvgViewer.MouseEventMoving()] TR mousePositionBuf({0}, {1})", this.mousePositionBuf.Value.X, this.mousePositionBuf.Value.Y));
                            break;
                            #endregion
                        }
                    case PointContiner.PointTypes.RotationRoll:
                        {
                            #region 回転ロール

                            // One pixel of horizontal motion equals one degree. For example,
                            // dragging 15 pixels right appends a 15-degree rotation, which is
                            // clockwise in WPF; vertical motion is ignored.
                            double degRoll = p.X - this.mousePositionBuf.Value.X;

                            Matrix matrix = this.matrixTransform.Matrix;

                            var tr = new RotateTransform();
                            tr.Angle = degRoll;
                            // The rotation has no center set, so it turns about the origin, after
                            // the existing zoom and pan.
                            matrix = Matrix.Multiply(matrix, tr.Value);

                            this.matrixTransform.Matrix = matrix;

                            this.mousePositionBuf.Value = p;

                            Message(string.Format("[SvgViewer.MouseEventMoving()] RL mousePositionBuf({0}, {1})", this.mousePositionBuf.Value.X, this.mousePositionBuf.Value.Y));
                            break;
                            #endregion
                        }
                    // An unknown mode ends the drag, so later move events do nothing.
                    default:
                        {
                            this.mousePositionBuf = null;
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// マウス操作終了
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MouseEventEnd(object sender, MouseButtonEventArgs e)
        {
            // Any button release ends the current drag and restores the default cursor, whichever
            // button started it.
            this.mousePositionBuf = null;
            Mouse.OverrideCursor = null;
            Message(string.Format("[SvgViewer.MouseEventEnd()]"));
        }

        /// <summary>
        /// ファイルドラッグ操作
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MouseEventDragEnter(object sender, DragEventArgs e)
        {
        }

        /// <summary>
        /// ファイルドロップ操作
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MouseEventDragDrop(object sender, DragEventArgs e)
        {
            try
            {
                // Only the first dropped path is opened. If the data holds no file list, the cast
                // or the indexing throws, and the catch below logs it.
                string[] fileNames = (string[])e.Data.GetData(DataFormats.FileDrop);
                //とりあえず一番目のファイルを開く
                var path = fileNames[0];
                OpenSvgUseTempFile(path);

                Message(string.Format("[MainWindow.MouseEventDragDrop()] succeed"));
            }
            catch(Exception ee)
            {
                Message(string.Format("[MainWindow.MouseEventDragDrop()] failed... {0}", ee.ToString()));
            }
        }

        #endregion

        #region 内部クラス

        /// <summary>
        /// Pairs the active drag mode with the last pointer position in window coordinates. The
        /// move handler reads both and updates the position on every event.
        /// </summary>
        class PointContiner
        {
            public enum PointTypes
            {
                Translation,
                RotationRoll,
            }
            public PointTypes PointType { get; set; }
            public Point Value { get; set; }
        }
        #endregion
    }
}
