/*
 * Lets the user load an image, drag rectangles over its preview, and export a copy with those
 * areas obscured or, when the tool id is "smart-erase", repaired by the erase service. Regions are
 * kept in _regions as fractions of the image, from 0 to 1. Mouse-up converts overlay coordinates
 * to fractions through GetDisplayedImageRect, and RedrawRegions converts them back whenever the
 * list or the control size changes. Loading an image resets the list. Apply copies the list,
 * reserves quota through QuotaGuard and calls one service. It then completes or releases the
 * reservation and records the outcome in history.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.App.Views;

public partial class PrivacyRedactionView : UserControl
{
    private readonly PrivacyRedactionService _service = new();
    private readonly ProcessingHistoryStore _history = new(null);
    /// <summary>
    /// Regions in the order they were drawn; index + 1 is the number shown on each label, and undo
    /// removes the last entry.
    /// </summary>
    private readonly List<RedactionRegion> _regions = [];
    private readonly SmartEraseService _eraseService = new();
    /// <summary>
    /// Chooses between erase mode and redaction mode, and is the id looked up by
    /// ToolDefinition.FindById when applying.
    /// </summary>
    private readonly string _toolId;

    private string? _currentPath;
    /// <summary>
    /// Both stay zero until an image loads; GetDisplayedImageRect treats a zero width as "no
    /// image".
    /// </summary>
    private int _imagePixelWidth;
    private int _imagePixelHeight;

    /// <summary>
    /// Both are non-null only between mouse-down and mouse-up, and the move and up handlers ignore
    /// events otherwise.
    /// </summary>
    private Point? _dragStart;
    private Rectangle? _dragRect;

    public PrivacyRedactionView(string toolId = "privacy-redaction")
    {
        InitializeComponent();
        _toolId = toolId;

        CmbStyle.SelectionChanged += (_, _) => UpdateIntensityLabel();
        // Regions are stored relative to the image, so a resize must recompute their on-screen
        // rectangles.
        SizeChanged += (_, _) => RedrawRegions();

        if (toolId == "smart-erase")
        {
            TxtTitle.Text = "智能消除杂物";
            TxtDesc.Text = "框选要抹掉的水印、时间戳或路人，用周围像素做扩散修复。适合小面积；大块空洞会糊，别硬撑。";
            TxtStyleLabel.Visibility = Visibility.Collapsed;
            CmbStyle.Visibility = Visibility.Collapsed;
            TxtIntensityLabel.Text = "修复强度（迭代次数）：";
            TxtIntensity.Text = "80";
            BtnLoad.Content = "载入图片";
            BtnApply.Content = "导出修复副本";
        }
    }

    private bool IsEraseMode => _toolId == "smart-erase";

    private void UpdateIntensityLabel()
    {
        // 消除模式没有样式下拉，强度只有一个含义
        if (IsEraseMode) return;

        // These indexes match the switch in OnApplyClick; index 2 is solid fill, which takes no
        // intensity, so the box is disabled.
        TxtIntensityLabel.Text = CmbStyle.SelectedIndex switch
        {
            0 => "格子大小 (px)：",
            1 => "模糊强度 (1-30)：",
            _ => "（纯色覆盖无需强度）"
        };
        TxtIntensity.IsEnabled = CmbStyle.SelectedIndex != 2;
    }

    private void OnLoadClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择要打码的图片",
            Filter = "图片文件|*.jpg;*.jpeg;*.png;*.bmp;*.webp|所有文件|*.*"
        };

        if (dialog.ShowDialog() != true) return;

        try
        {
            // 坐标换算必须用像素尺寸，DIP 尺寸由 DPI 决定，拿它算会整片偏移。
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole image into memory during EndInit, and Freeze makes the
            // bitmap immutable.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(dialog.FileName);
            bitmap.EndInit();
            bitmap.Freeze();

            // State is assigned only after decoding succeeds, so a failed load keeps the previous
            // image and its regions.
            _currentPath = dialog.FileName;
            _imagePixelWidth = bitmap.PixelWidth;
            _imagePixelHeight = bitmap.PixelHeight;

            ImgPreview.Source = bitmap;
            EmptyHintPanel.Visibility = Visibility.Collapsed;
            CanvasHost.Visibility = Visibility.Visible;

            // Regions belong to the previous image's proportions, so they are discarded.
            _regions.Clear();
            RedrawRegions();
            TxtStatus.Text = $"已载入 {System.IO.Path.GetFileName(dialog.FileName)}（{_imagePixelWidth}×{_imagePixelHeight}）";
        }
        catch (Exception ex)
        {
            MessageBox.Show("无法打开图片：" + ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // 计算图片在 Canvas 内的实际显示区域（Stretch=Uniform 会留出黑边）
    private Rect GetDisplayedImageRect()
    {
        // Example: a 2000×1000 image in an 800×600 overlay gives an image ratio of 2, which is
        // above 1.33. Width becomes 800 and height 400, so the result is (0, 100, 800, 400). The
        // 1×1 fallback avoids dividing by zero before layout or before an image loads.
        double cw = Overlay.ActualWidth;
        double ch = Overlay.ActualHeight;
        if (cw <= 0 || ch <= 0 || _imagePixelWidth == 0) return new Rect(0, 0, 1, 1);

        double imageRatio = (double)_imagePixelWidth / _imagePixelHeight;
        double canvasRatio = cw / ch;

        double width, height;
        if (imageRatio > canvasRatio)
        {
            width = cw;
            height = width / imageRatio;
        }
        else
        {
            height = ch;
            width = height * imageRatio;
        }

        return new Rect((cw - width) / 2, (ch - height) / 2, width, height);
    }

    private void OnCanvasMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Drawing starts only once an image is loaded.
        if (_currentPath == null) return;
        _dragStart = e.GetPosition(Overlay);

        _dragRect = new Rectangle
        {
            Stroke = new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xD4)),
            StrokeThickness = 1.5,
            Fill = new SolidColorBrush(Color.FromArgb(60, 0x00, 0x78, 0xD4)),
            StrokeDashArray = [4, 3]
        };

        Canvas.SetLeft(_dragRect, _dragStart.Value.X);
        Canvas.SetTop(_dragRect, _dragStart.Value.Y);
        _dragRect.Width = 0;
        _dragRect.Height = 0;
        Overlay.Children.Add(_dragRect);
        // Capture keeps the move and up events arriving even if the pointer leaves the overlay
        // mid-drag.
        Overlay.CaptureMouse();
    }

    private void OnCanvasMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragStart == null || _dragRect == null) return;
        var pos = e.GetPosition(Overlay);
        // Min and Abs let the drag go in any direction while keeping the width and height
        // positive.
        double x = Math.Min(_dragStart.Value.X, pos.X);
        double y = Math.Min(_dragStart.Value.Y, pos.Y);
        double w = Math.Abs(pos.X - _dragStart.Value.X);
        double h = Math.Abs(pos.Y - _dragStart.Value.Y);

        Canvas.SetLeft(_dragRect, x);
        Canvas.SetTop(_dragRect, y);
        _dragRect.Width = w;
        _dragRect.Height = h;
    }

    private void OnCanvasMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragStart == null || _dragRect == null) return;
        Overlay.ReleaseMouseCapture();

        // 屏幕坐标转归一化坐标（clamp 到 [0,1] 以兜住浮点误差）
        var screenRect = new Rect(Canvas.GetLeft(_dragRect), Canvas.GetTop(_dragRect),
                                  _dragRect.Width, _dragRect.Height);
        Overlay.Children.Remove(_dragRect);
        _dragStart = null;
        _dragRect = null;

        // A drag under 6 DIPs on either side is treated as a click and dropped.
        if (screenRect.Width < 6 || screenRect.Height < 6) { RedrawRegions(); return; }

        var imageRect = GetDisplayedImageRect();
        // Example with the image rect (0, 100, 800, 400): a drag at (400, 150) sized 200×100 gives
        // X 0.5, Y 0.125, Width 0.25 and Height 0.25.
        var region = new RedactionRegion(
            X: (screenRect.X - imageRect.X) / imageRect.Width,
            Y: (screenRect.Y - imageRect.Y) / imageRect.Height,
            Width: screenRect.Width / imageRect.Width,
            Height: screenRect.Height / imageRect.Height);

        // The start is clamped into [0, 1], and the size is limited to 1 minus the clamped start,
        // so the region never extends past the right or bottom edge.
        region = new RedactionRegion(
            X: Math.Clamp(region.X, 0, 1),
            Y: Math.Clamp(region.Y, 0, 1),
            Width: Math.Clamp(region.Width, 0, 1 - Math.Clamp(region.X, 0, 1)),
            Height: Math.Clamp(region.Height, 0, 1 - Math.Clamp(region.Y, 0, 1)));

        // A drag lying wholly in the margin right of or below the image ends with zero width or
        // height here and is discarded.
        if (region.Width <= 0 || region.Height <= 0) { RedrawRegions(); return; }

        _regions.Add(region);
        RedrawRegions();
    }

    private void RedrawRegions()
    {
        if (Overlay == null) return;
        // Clearing and rebuilding every shape keeps the overlay in step with _regions after any
        // add, remove or resize.
        Overlay.Children.Clear();

        var imageRect = GetDisplayedImageRect();

        for (int i = 0; i < _regions.Count; i++)
        {
            var r = _regions[i];
            var rect = new Rectangle
            {
                Stroke = new SolidColorBrush(Color.FromRgb(0xD8, 0x3B, 0x01)),
                StrokeThickness = 1.5,
                Fill = new SolidColorBrush(Color.FromArgb(70, 0xD8, 0x3B, 0x01))
            };

            // This is the inverse of the mouse-up mapping, from fractions back to overlay
            // coordinates.
            rect.Width = r.Width * imageRect.Width;
            rect.Height = r.Height * imageRect.Height;
            Canvas.SetLeft(rect, imageRect.X + r.X * imageRect.Width);
            Canvas.SetTop(rect, imageRect.Y + r.Y * imageRect.Height);
            Overlay.Children.Add(rect);

            // 区域编号
            var label = new TextBlock
            {
                Text = (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Foreground = Brushes.White,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Background = new SolidColorBrush(Color.FromRgb(0xD8, 0x3B, 0x01)),
                Padding = new Thickness(4, 0, 4, 1)
            };
            // The number label sits at the region's top-left corner.
            Canvas.SetLeft(label, imageRect.X + r.X * imageRect.Width);
            Canvas.SetTop(label, imageRect.Y + r.Y * imageRect.Height);
            Overlay.Children.Add(label);
        }

        TxtRegionInfo.Text = _regions.Count == 0 ? "尚未框选区域" : $"已框选 {_regions.Count} 个区域";
    }

    private void OnUndoClick(object sender, RoutedEventArgs e)
    {
        if (_regions.Count == 0) return;
        // Undo removes only the most recently added region.
        _regions.RemoveAt(_regions.Count - 1);
        RedrawRegions();
    }

    private void OnClearClick(object sender, RoutedEventArgs e)
    {
        _regions.Clear();
        RedrawRegions();
    }

    private async void OnApplyClick(object sender, RoutedEventArgs e)
    {
        if (_currentPath == null) { MessageBox.Show("请先载入图片。", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        if (_regions.Count == 0) { MessageBox.Show("请先在图片上拖拽框选要遮盖的区域。", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }

        var tool = ToolDefinition.FindById(_toolId);
        if (tool == null) return;

        // Any index other than 1 or 2 falls back to Mosaic; in erase mode the style is used only
        // for redaction, and the history text names diffusion repair instead.
        var style = CmbStyle.SelectedIndex switch
        {
            1 => RedactionStyle.GaussianBlur,
            2 => RedactionStyle.SolidFill,
            _ => RedactionStyle.Mosaic
        };

        // Text that won't parse falls back to 16; the value is passed on unchanged, with no range
        // check here.
        int intensity = int.TryParse(TxtIntensity.Text?.Trim(), out var i) ? i : 16;

        // Output goes to a subfolder of My Documents that depends on the mode.
        string output = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "全能工具岛",
            IsEraseMode ? "智能消除" : "打码");

        // 免费额度：完成算一次，失败或取消不算
        var reservation = QuotaGuard.TryBegin(tool.Id, this);
        // A null reservation means TryBegin refused, so nothing is processed.
        if (reservation is null) return;

        TxtStatus.Text = IsEraseMode ? "正在做扩散修复…" : "正在导出打码副本…";

        // The copy keeps edits made to _regions during the await from affecting the running job.
        var regions = _regions.ToList();
        ImageProcessResult[] results;
        if (IsEraseMode)
        {
            var single = await _eraseService.EraseAsync(_currentPath, regions, output, intensity);
            // Wrapping the single result lets both branches share the handling below.
            results = [single];
        }
        else
        {
            results = (await _service.ApplyAsync([_currentPath], regions, style, intensity, output)).ToArray();
        }

        // Only one path is submitted, so only the first result is checked.
        var result = results.FirstOrDefault();

        if (result != null && result.Success)
        {
            // Quota is consumed only on success; a failed or missing result releases the
            // reservation.
            QuotaGuard.Complete(reservation);
            TxtStatus.Text = "已导出：" + result.OutputPath;
            _history.Record(tool.Id, tool.Title, _currentPath, result.OutputPath, true, $"{regions.Count} 个区域 · {(IsEraseMode ? "扩散修复" : style.ToString())}");
        }
        else
        {
            QuotaGuard.Release(reservation);
            TxtStatus.Text = "导出失败：" + result?.Error;
            _history.Record(tool.Id, tool.Title, _currentPath, null, false, result?.Error ?? "未知错误");
        }
    }
}
