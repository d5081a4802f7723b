using System.Text.RegularExpressions;

namespace TypeNegar.Tests;

public class WordBankSyncTests
{
    [Fact]
    public void SyncUploadsInBatchesKeepsRefusedWordsAndPullsEveryPage()
    {
        // a bank that refuses the second upload batch and gives its changes in two pages
        var batches = new List<int>();
        var listener = TestEnv.Serve((path, body) =>
        {
            if (path.StartsWith("/api/words/submit"))
            {
                batches.Add(Regex.Matches(body, "\"lang\"").Count);
                return (batches.Count == 2 ? 429 : 200, "");
            }
            return (200, path.Contains("after=0")
                ? "{\"words\":[{\"lang\":\"en\",\"text\":\"bankone\",\"deleted\":false}],\"last\":5,\"more\":true}"
                : "{\"words\":[{\"lang\":\"fa\",\"text\":\"بانکی\",\"deleted\":false}],\"last\":7,\"more\":false}");
        }, out var url);

        File.WriteAllLines(Dictionaries.PendingUploadFile, Enumerable.Range(0, 250).Select(i => "en\tword" + i));
        var dict = new Dictionaries();
        var settings = new Settings { OnlineSync = true, ServerUrl = url, LastVersion = 0 };
        var ui = new Control();
        ui.CreateControl();
        using var sync = new WordBankSync(dict, settings, ui);
        var run = sync.RunAsync(force: true);
        Assert.True(TestEnv.Pump(() => run.IsCompleted, 20000));

        Assert.Equal(new[] { 200, 50 }, batches);
        Assert.Equal(50, File.ReadAllLines(Dictionaries.PendingUploadFile).Length);   // kept for the next sync
        Assert.Equal(7, settings.LastVersion);
        Assert.True(dict.IsKnown(false, "bankone") && dict.IsKnown(true, "بانکی"));
        Assert.Contains("200 ارسال، 2 دریافت", sync.Status);

        listener.Stop();
        run = sync.RunAsync(force: true);
        Assert.True(TestEnv.Pump(() => run.IsCompleted, 20000));
        Assert.StartsWith("بانک آنلاین در دسترس نیست", sync.Status);

        using var portal = TestEnv.Serve((_, _) => (200, "<html>sign in</html>"), out var portalUrl);   // a success that is not JSON
        settings.ServerUrl = portalUrl;
        run = sync.RunAsync(force: true);
        Assert.True(TestEnv.Pump(() => run.IsCompleted, 20000));
        Assert.False(run.IsFaulted);
    }
}
