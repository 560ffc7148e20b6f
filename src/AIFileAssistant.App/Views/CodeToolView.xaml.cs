using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.App.Views;

/// <summary>二维码 / 条形码生成：输入文字，预览，保存为 PNG。</summary>
public partial class CodeToolView : UserControl
{
    private readonly ProcessingHistoryStore _history = new();
    private readonly string _toolId;

    public CodeToolView(string toolId)
    {
        InitializeComponent();
        _toolId = toolId;

        if (Kind == BarcodeKind.Code128)
        {
            TxtTitle.Text = "条形码生成";
            TxtDesc.Text = "把商品编号、单号等英文字母和数字编成 Code 128 条形码，导出 PNG。";
        }
    }

    /// <summary>
    /// Any tool id other than "qr-code" produces a Code 128 barcode.
    /// </summary>
    private BarcodeKind Kind => _toolId == "qr-code" ? BarcodeKind.QrCode : BarcodeKind.Code128;

    /// <summary>按当前输入生成图片并刷新预览；内容不合法时提示并返回 null。</summary>
    private byte[]? Render()
    {
        byte[] png;
        try
        {
            // Content the encoder rejects comes back as ArgumentException. Its message is shown to
            // the user and no preview is drawn.
            png = BarcodeService.RenderPng(TxtInput.Text, Kind);
        }
        catch (ArgumentException ex)
        {
            MessageBox.Show(ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }

        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes the whole stream during EndInit, so the MemoryStream is not needed
        // afterwards. Freeze makes the bitmap read-only.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = new MemoryStream(png);
        bitmap.EndInit();
        bitmap.Freeze();
        ImgPreview.Source = bitmap;
        EmptyHintPanel.Visibility = Visibility.Collapsed;
        return png;
    }

    private void OnPreviewClick(object sender, RoutedEventArgs e)
    {
        if (Render() is { } png) TxtStatus.Text = $"已生成预览（{png.Length / 1024.0:F1} KB）";
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        var png = Render();
        if (png == null) return;

        var tool = ToolDefinition.FindById(_toolId)!;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "保存为 PNG",
            Filter = "PNG 图片|*.png",
            FileName = tool.Title + ".png"
        };
        // Cancelling the save dialog happens before the reservation, so no quota is touched.
        if (dialog.ShowDialog() != true) return;

        // 免费额度：保存成功算一次，失败不算
        var reservation = QuotaGuard.TryBegin(tool.Id, this);
        if (reservation is null) return;

        try
        {
            File.WriteAllBytes(dialog.FileName, png);
            QuotaGuard.Complete(reservation);
            TxtStatus.Text = "已保存：" + dialog.FileName;
            // History records only the character count, not the encoded text.
            _history.Record(tool.Id, tool.Title, "（输入内容）", dialog.FileName, true, $"{TxtInput.Text.Length} 个字符");
        }
        catch (Exception ex)
        {
            QuotaGuard.Release(reservation);
            TxtStatus.Text = "保存失败：" + ex.Message;
            _history.Record(tool.Id, tool.Title, "（输入内容）", null, false, ex.Message);
        }
    }
}
