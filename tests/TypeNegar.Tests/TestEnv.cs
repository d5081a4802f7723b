using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TypeNegar.Tests;

/// <summary>Points the app's data at a temporary folder; types on the user32 stand-in and reads its text field.</summary>
static class TestEnv
{
    [ModuleInitializer]
    internal static void Init()
    {
        var home = Path.Combine(Path.GetTempPath(), "typenegar-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
    }

    [DllImport("user32.dll")] static extern void StubType(string line);
    [DllImport("user32.dll")] static extern nint StubField();

    /// <summary>Types a line as the stand-in's standard input would, then lets the UI thread run.</summary>
    public static void Type(string line)
    {
        StubType(line);
        Pump(() => false, 100);
    }

    public static string Field
    {
        get
        {
            var p = StubField();
            int n = 0;
            while (Marshal.ReadByte(p, n) != 0) n++;
            var bytes = new byte[n];
            Marshal.Copy(p, bytes, 0, n);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
    }

    /// <summary>Runs the UI thread's messages until <paramref name="done"/> or the time is up.</summary>
    public static bool Pump(Func<bool> done, int ms = 5000)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        while (DateTime.Now < end)
        {
            Application.DoEvents();
            if (done()) return true;
            Thread.Sleep(10);
        }
        return done();
    }

    /// <summary>A server on this machine; <paramref name="answer"/> gives (status, JSON) for each request's path and query, and body.</summary>
    public static HttpListener Serve(Func<string, string, (int Status, string Json)> answer, out string url)
    {
        var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        port.Start();
        url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}";
        port.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(url + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                var (status, json) = answer(ctx.Request.Url!.PathAndQuery, new StreamReader(ctx.Request.InputStream).ReadToEnd());
                var bytes = System.Text.Encoding.UTF8.GetBytes(json);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        });
        return listener;
    }
}
