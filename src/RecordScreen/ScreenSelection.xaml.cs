/*
 * Full-window overlay for dragging out the region to record. On load a black Border at alpha 200
 * is inserted at the bottom of MainGrid. While the left button drags, SelectionRect and
 * SelectBorder follow the cursor and the mask is clipped to leave a clear hole over the selection.
 * On release the rectangle is converted to device pixels, rounded to even sizes and stored in
 * AppManager.RectArea. RecordMainWindow.OnSelectAreaOver is then called and the window closes.
 * Right-click or Esc closes the window without storing anything, so the previous RectArea stays.
 */
using System;
using System.Linq;
using System.Windows;

using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;

namespace RecordScreen
{
    /// <summary>
    /// ScreenSelection.xaml 的交互逻辑
    /// </summary>
    public partial class ScreenSelection : Window
    {
        /// <summary>
        /// Drag origin in window units; null until the first left press.
        /// </summary>
        private Point? _startPoint;
        private bool _isDragging = false;

        // 半透明遮罩层
        private Border _maskLayer;
        
        public ScreenSelection()
        {
            InitializeComponent();
            Cursor = Cursors.Cross; // 十字架光标提示
        }

        // 窗口加载后设置中间透明
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // 创建带透明中心区域的遮罩
            MakeCenterTransparent();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                _startPoint = e.GetPosition(this);
                _isDragging = true;
                // Capturing the mouse keeps move and release events coming to this window even off
                // its bounds. The 1×1 hole is cut at once so the press point shows through.
                CaptureMouse();

                // 初始化透明区域
                UpdateTransparentHole(_startPoint.Value.X, _startPoint.Value.Y, 1, 1);
            }
            else if (e.ChangedButton == MouseButton.Right)
            {
                // Closing here leaves AppManager.RectArea and the recording window untouched.
                _isDragging = false;
                SelectionRect.Visibility = Visibility.Collapsed;
                Close(); // 右键取消
            }
        }

        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isDragging && _startPoint != null)
            {
                Point currentPoint = e.GetPosition(this);

                // 计算矩形位置和尺寸（支持任意方向拖拽）
                double x = Math.Min(_startPoint.Value.X, currentPoint.X);
                double y = Math.Min(_startPoint.Value.Y, currentPoint.Y);
                // Min and Abs allow dragging in any direction: start (100,50) and cursor (40,80)
                // give x=40, y=50, width 60 and height 30.
                double width = Math.Abs(currentPoint.X - _startPoint.Value.X);
                double height = Math.Abs(currentPoint.Y - _startPoint.Value.Y);

                // 更新矩形UI
                Canvas.SetLeft(SelectionRect, x);
                Canvas.SetTop(SelectionRect, y);
                SelectionRect.Width = width;
                SelectionRect.Height = height;

                // SelectBorder copies SelectionRect's geometry, but only SelectionRect is read on
                // release.
                Canvas.SetLeft(SelectBorder, x);
                Canvas.SetTop(SelectBorder, y);
                SelectBorder.Width = width;
                SelectBorder.Height = height;

                // 更新透明区域（中间挖空）
                UpdateTransparentHole(x, y, width, height);
            }
        }
        /// <summary>
        /// Returns early before Loaded has built the mask, and for a zero width or height, such as
        /// the cursor back on the start column; the previous clip then stays.
        /// </summary>
        private void UpdateTransparentHole(double x, double y, double width, double height)
        {
            if (_maskLayer == null) return;
            if (width <= 0 || height <= 0)
            {
                return;
            }

            // 创建带"矩形挖空区域"的裁剪几何
            CombinedGeometry combinedGeometry = new CombinedGeometry(
                GeometryCombineMode.Exclude, // 排除交集区域（即挖空）
                new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)), // 主体矩形
                new RectangleGeometry(new Rect(x, y, width, height)) // 要挖空的矩形
            );

            // Excluding the selection from the full ActualWidth×ActualHeight rectangle leaves the
            // mask everywhere except the hole.
            _maskLayer.Clip = combinedGeometry;
        }

        private void Window_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && _isDragging)
            {
                _isDragging = false;
                ReleaseMouseCapture();

                // FFmpeg's gdigrab takes whole screen pixels, so the selection in WPF units is
                // scaled by the display's DPI and rounded.
                DpiScale dpi = VisualTreeHelper.GetDpi(this);
                // The result is rounded to whole pixels, e.g. at scale 1.5 a width of 200.6 units
                // gives 300.9, then 301, and then 302 below. If no move happened, SelectionRect's
                // earlier values are used, and OnSelectAreaOver rejects NaN or small sizes.
                double x = Math.Round(Canvas.GetLeft(SelectionRect) * dpi.DpiScaleX);
                double y = Math.Round(Canvas.GetTop(SelectionRect) * dpi.DpiScaleY);
                double pixelWidth = Math.Round(SelectionRect.Width * dpi.DpiScaleX);
                double pixelHeight = Math.Round(SelectionRect.Height * dpi.DpiScaleY);
                // Rounds odd sizes up to even for yuv420p encoding, e.g. 301 becomes 302.
                double width = pixelWidth % 2 == 0 ? pixelWidth : (pixelWidth + 1);
                double height = pixelHeight % 2 == 0 ? pixelHeight : (pixelHeight + 1);
                AppManager.Instance.RectArea = new Rect(x, y, width, height);

                // M_RecordMainWindow is set in the RecordMainWindow constructor, which opens this
                // dialog.
                AppManager.Instance.M_RecordMainWindow.OnSelectAreaOver();
                Close();
            }
        }

        private void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+S is swallowed and does nothing; Esc cancels without storing a region.
            if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close(); // Esc取消
            }
        }

        private void MakeCenterTransparent()
        {
            // 1. 设置整个窗口的背景为透明
            this.Background = Brushes.Transparent;

            // 2. 创建初始遮罩层并插入到最底层
            _maskLayer = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(200, 0, 0, 0)),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };

            // Index 0 puts the mask beneath the other children, so the selection rectangle draws
            // on top of it.
            MainGrid.Children.Insert(0, _maskLayer); // 插入到最底层
        }

        /// <summary>
        /// Cuts the same hole as UpdateTransparentHole, but it looks the mask up as MainGrid's
        /// first child and sizes the outer rectangle by Width and Height instead of ActualWidth and
        /// ActualHeight.
        /// </summary>
        private void ChangeTransparentArea(double x, double y, double width, double height)
        {
            if (MainGrid.Children.Count > 0)
            {
                var overlay = MainGrid.Children[0] as Border;
                if (overlay != null)
                {
                    CombinedGeometry combinedGeometry = new CombinedGeometry(
                                            GeometryCombineMode.Exclude, // 排除交集区域（即挖空）
                                            new RectangleGeometry(new Rect(0, 0, Width, Height)), // 主体矩形
                                            new RectangleGeometry(new Rect(x, y, width, height)) // 要挖空的矩形
                                        );
                    overlay.Clip = combinedGeometry;
                }
            }
        }

    }
}
