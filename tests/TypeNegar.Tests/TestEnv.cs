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
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(home, "registry"));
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
}
