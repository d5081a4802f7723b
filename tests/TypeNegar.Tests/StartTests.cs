using System.Diagnostics;
using Microsoft.Win32;

namespace TypeNegar.Tests;

/// <summary>The program as a user starts it, under Mono, typed into through the stand-in's standard input.</summary>
public class StartTests
{
    static readonly List<string> Output = new();

    static Process Run(string exe, string args)
    {
        var p = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {args}")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true })!;
        p.OutputDataReceived += (s, e) => { lock (Output) Output.Add(e.Data ?? ""); };
        p.BeginOutputReadLine();
        return p;
    }

    static bool Printed(string line) => TestEnv.Pump(() => { lock (Output) return Output.Contains(line); }, 20000);

    /// <summary>Clicks the button of the message box on the screen until <paramref name="done"/>.</summary>
    static bool Answer(string button, Func<bool> done) => TestEnv.Pump(() =>
    {
        Process.Start("sh", $"-c \"for id in $(xdotool search --onlyvisible --name '^{button}$'); do xdotool mousemove --window $id 20 10 click 1; break; done\"").WaitForExit();
        return done();
    }, 20000);

    static bool Running(string exe)
    {
        using var pgrep = Process.Start("pgrep", $"-f {exe}");
        pgrep.WaitForExit();
        return pgrep.ExitCode == 0;
    }

    [Fact]
    public void PortableStartRunsTheTray()
    {
        using var app = Run(Path.Combine(AppContext.BaseDirectory, "TypeNegar.exe"), "--portable");
        app.StandardInput.WriteLine("ljk ");
        Assert.True(Printed("field: متن "));
        app.Kill();
    }

    [Fact]
    public void InstallRegistersAndStartsTheInstalledCopyAndUninstallRemovesIt()
    {
        const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TypeNegar";
        var installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "TypeNegar", "TypeNegar.exe");
        using var setup = Run(Path.Combine(AppContext.BaseDirectory, "TypeNegar.exe"), "");
        Assert.True(Answer("Yes", () => File.Exists(installed)));
        Assert.True(Answer("OK", () => setup.HasExited));   // «نصب شد»
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.Equal($"\"{installed}\"", run?.GetValue("TypeNegar"));
        using (var entry = Registry.CurrentUser.OpenSubKey(Uninstall))
            Assert.Equal($"\"{installed}\" --uninstall", entry?.GetValue("UninstallString"));
        Assert.True(TestEnv.Pump(() => Running(installed)));   // started by the installer

        using var remove = Run(installed, "--uninstall");
        Assert.True(Answer("Yes", () => remove.HasExited));
        Process.Start("pkill", $"-f {installed}").WaitForExit();
        Assert.Null(Registry.CurrentUser.OpenSubKey(Uninstall));
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.Null(run?.GetValue("TypeNegar"));
    }
}
