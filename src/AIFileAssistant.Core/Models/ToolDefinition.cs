/*
 * Defines the tool catalogue as one static list of records plus a lookup by ID. Each record
 * carries an ID, display text and a category; IsReady defaults to true with an empty PlannedNote,
 * and CountsQuota defaults to true. Every listed entry keeps the IsReady and PlannedNote defaults.
 * Only the five win-* entries set CountsQuota to false. FindById compares IDs ordinally, so
 * matching is case-sensitive, and a null or unknown ID returns null.
 */
namespace AIFileAssistant.Core.Models;

/// <summary>工具分类，对应主窗口左侧的四个分类入口。</summary>
public enum ToolCategory
{
    /// <summary>文档处理。</summary>
    Documents,
    /// <summary>图片与影音。</summary>
    Enhancement,
    /// <summary>存储与系统。</summary>
    Organization,
    /// <summary>系统转换与实用。</summary>
    Conversion
}

/// <summary>
/// 工具目录中的一项。主窗口导航、搜索、额度闸门与最近记录都按 <see cref="Id"/> 找工具。
/// 系统工具（win-*）不占每日免费额度。
/// </summary>
public sealed record ToolDefinition(
    string Id,
    string Title,
    string Subtitle,
    ToolCategory Category,
    bool IsReady = true,
    string PlannedNote = "",
    bool CountsQuota = true)
{
    /// <summary>
    /// Built once when the type is initialised and exposed through IReadOnlyList. FindById scans it
    /// front to back with FirstOrDefault, so if two entries shared an ID the earlier one would win
    /// and the later one would be unreachable. Entries are grouped as Documents, Enhancement,
    /// Organization and Conversion, with 8, 9, 10 and 8 entries.
    /// </summary>
    public static IReadOnlyList<ToolDefinition> AllTools { get; } = new ToolDefinition[]
    {
        new("pdf-merge-split", "PDF 合并拆分", "多份 PDF 合成一册，或按页码范围拆成多份", ToolCategory.Documents),
        new("pdf-page-organizer", "PDF 页面整理", "调整页序、旋转、删除或复制页面", ToolCategory.Documents),
        new("pdf-signature-watermark", "PDF 签名与水印", "在每页盖上文字水印", ToolCategory.Documents),
        new("pdf-password", "PDF 密码", "给 PDF 加打开密码，或移除已知密码", ToolCategory.Documents),
        new("pdf-compress", "PDF 压缩", "按页重新渲染压缩，扫描件体积大幅变小", ToolCategory.Documents),
        new("scan-correct", "文档扫描纠偏", "拍歪的文档照片自动找边、拉正并增强", ToolCategory.Documents),
        new("scan-ocr", "图片文字识别", "批量识别图片中的文字，可复制或导出文本", ToolCategory.Documents),
        new("text-diff", "文本差异比对", "逐行比对两段文本，标出新增、删除与修改", ToolCategory.Documents),

        new("image-compress", "图片压缩", "批量压缩图片体积，可限制最长边", ToolCategory.Enhancement),
        new("image-resize", "图片尺寸调整", "按百分比、宽度、高度或长边批量缩放", ToolCategory.Enhancement),
        new("image-watermark-privacy", "图片水印与隐私", "批量加水印，清除拍摄时间、机型与定位信息", ToolCategory.Enhancement),
        new("long-image", "长图拼接", "多张图片纵向或横向拼成一张长图", ToolCategory.Enhancement),
        new("privacy-redaction", "隐私打码", "框选区域做马赛克、模糊或纯色遮挡", ToolCategory.Enhancement),
        new("smart-erase", "智能消除杂物", "框选水印、时间戳或路人，用周围像素修复", ToolCategory.Enhancement),
        new("image-background-removal", "智能抠图", "抠出主体并导出透明背景 PNG，本地推理", ToolCategory.Enhancement),
        new("background-replacement", "背景替换", "抠出主体后换上指定的背景图片", ToolCategory.Enhancement),
        new("video-slimming", "视频极速瘦身", "多核并发压制视频，画质几乎不变体积大减", ToolCategory.Enhancement),

        new("batch-rename", "文件批量重命名", "按序号、前后缀、查找替换或正则批量改名", ToolCategory.Organization),
        new("file-hash", "文件哈希校验与比对", "计算 MD5 / SHA 哈希并与给定值比对", ToolCategory.Organization),
        new("file-splitter-merger", "文件切分与合并", "大文件按体积切成分卷，再校验合并还原", ToolCategory.Organization),
        new("large-file-discovery", "磁盘大文件发现", "找出目录下占空间最多的大文件", ToolCategory.Organization),
        new("disk-duplicate-finder", "磁盘重复文件清理", "按内容找出重复文件，释放重复占用", ToolCategory.Organization),
        new("win-system-monitor", "系统全景监控", "CPU、内存、磁盘、网络与进程实时一览", ToolCategory.Organization, CountsQuota: false),
        new("win-junk-cleaner", "系统垃圾清理", "扫描系统临时目录等可清理的垃圾文件", ToolCategory.Organization, CountsQuota: false),
        new("win-startup-items", "开机启动项管理", "查看并启用、禁用开机自动启动的程序", ToolCategory.Organization, CountsQuota: false),
        new("win-app-uninstaller", "应用强力卸载", "卸载应用并清理残留的文件夹与注册表项", ToolCategory.Organization, CountsQuota: false),
        new("win-system-tweaks", "系统小工具", "防休眠、刷新 DNS、重建图标缓存等常用小工具", ToolCategory.Organization, CountsQuota: false),

        new("image-format", "图片格式转换", "JPG、PNG、WebP、BMP 之间批量互转", ToolCategory.Conversion),
        new("image-to-pdf", "图片转 PDF", "多张图片按顺序合成一份 PDF", ToolCategory.Conversion),
        new("app-icon-generator", "应用图标生成", "一张图生成多尺寸 PNG、favicon.ico 与 apple-touch-icon", ToolCategory.Conversion),
        new("video-to-gif", "视频转 GIF", "截取视频片段转成动图", ToolCategory.Conversion),
        new("video-to-audio", "视频提取音频", "从视频中提取 MP3、M4A 或 WAV 音轨", ToolCategory.Conversion),
        new("text-encoding", "文本编码转换", "识别 GBK、UTF-16 等编码并统一转为 UTF-8", ToolCategory.Conversion),
        new("barcode-generator", "条形码生成", "输入文本生成 Code 128 条形码图片", ToolCategory.Conversion),
        new("qr-code", "二维码生成", "输入文本或网址生成二维码图片", ToolCategory.Conversion),
    };

    /// <summary>按 ID 查找工具；未注册的 ID 返回 null。</summary>
    public static ToolDefinition? FindById(string? id) =>
        AllTools.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.Ordinal));
}
