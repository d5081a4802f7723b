using System.Net;
using System.Text.RegularExpressions;

namespace TypeNegar.Tests;

public class WordBankSyncTests
{
    /// <summary>A word bank that refuses the second upload batch and gives its changes in two pages.</summary>
    static async Task Serve(HttpListener listener, List<int> batches)
    {
        while (listener.IsListening)
        {
            var ctx = await listener.GetContextAsync();
            var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            string reply = "";
            if (ctx.Request.Url!.AbsolutePath == "/api/words/submit")
            {
                batches.Add(Regex.Matches(body, "\"lang\"").Count);
                ctx.Response.StatusCode = batches.Count == 2 ? 429 : 200;
            }
            else if (ctx.Request.Url.Query.Contains("after=0"))
                reply = "{\"words\":[{\"lang\":\"en\",\"text\":\"bankone\",\"deleted\":false}],\"last\":5,\"more\":true}";
            else
                reply = "{\"words\":[{\"lang\":\"fa\",\"text\":\"بانکی\",\"deleted\":false}],\"last\":7,\"more\":false}";
            var bytes = System.Text.Encoding.UTF8.GetBytes(reply);
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }

    [Fact]
    public void SyncUploadsInBatchesKeepsRefusedWordsAndPullsEveryPage()
    {
        var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}";
        port.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(url + "/");
        listener.Start();
        var batches = new List<int>();
        _ = Serve(listener, batches);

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
    }
}
