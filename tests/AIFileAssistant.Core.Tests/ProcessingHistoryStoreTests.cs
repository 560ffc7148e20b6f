/*
 * Tests ProcessingHistoryStore's JSON file. Records survive reopening, come back newest first,
 * stop at 200 entries and can be cleared. A corrupt file loads as an empty list instead of
 * throwing.
 */
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.Core.Tests;

public class ProcessingHistoryStoreTests : TempDirectoryTest
{
    [Fact]
    public void KeepsNewestFirstUpTo200AndClears()
    {
        var path = Path.Combine(Dir, "history.json");
        var store = new ProcessingHistoryStore(path);
        for (var i = 0; i < 205; i++)
        {
            store.Record("file-hash", "文件哈希校验与比对", $"file{i}.bin", null, i % 2 == 0, $"note {i}");
        }

        // Of 205 records, the oldest five (file0 to file4) are dropped, so the last one is file5.
        // Record 204 is even, so it was recorded as a success.
        var records = new ProcessingHistoryStore(path).Load();

        Assert.Equal(200, records.Count);
        Assert.Equal("file204.bin", records[0].InputPath);
        Assert.Equal("file5.bin", records[^1].InputPath);
        Assert.True(records[0].Success);
        Assert.Equal("note 204", records[0].Note);

        store.Clear();
        Assert.Empty(store.Load());
    }

    [Fact]
    public void UnreadableFileLoadsAsEmpty()
    {
        var path = Path.Combine(Dir, "history.json");
        File.WriteAllText(path, "{ not json");

        Assert.Empty(new ProcessingHistoryStore(path).Load());
    }
}
