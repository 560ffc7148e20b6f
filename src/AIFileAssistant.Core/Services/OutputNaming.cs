/*
 * Picks an output path that collides neither with files on disk nor with paths already handed out
 * in the same batch.
 */
namespace AIFileAssistant.Core.Services;

/// <summary>输出文件不覆盖已有文件：name.ext 被占用时依次试 name (2).ext、name (3).ext……</summary>
internal static class OutputNaming
{
    /// <summary>dir 下不与已有文件及 taken 重名的路径；taken 记下同一批里已分出去的路径。</summary>
    public static string FreePath(string dir, string stem, string ext, ISet<string>? taken = null)
    {
        var path = Path.Combine(dir, stem + ext);
        // Example: if report.png exists, it tries "report (2).png", then "report (3).png", and so
        // on.
        for (var i = 2; File.Exists(path) || taken?.Contains(path) == true; i++)
        {
            path = Path.Combine(dir, $"{stem} ({i}){ext}");
        }
        // The chosen path is recorded, so a later call in the same batch cannot pick it before the
        // file is written.
        taken?.Add(path);
        return path;
    }
}
