using System.Reflection;

namespace TypeNegar.Tests;

/// <summary>The tray program as Program.Main starts it, with its menu, on a cleared text field in English.</summary>
sealed class TrayApp : IDisposable
{
    public readonly TrayContext Tray;

    public TrayApp(Action<Settings>? set = null)
    {
        var settings = new Settings();
        set?.Invoke(settings);
        settings.Save();
        Tray = new TrayContext();
        TestEnv.Type("{Ctrl+A}{Back}{en}");
    }

    T Field<T>(string name) => (T)typeof(TrayContext).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Tray)!;
    public KeyboardWatcher Watcher => Field<KeyboardWatcher>("_watcher");
    public Settings Settings => Field<Settings>("_settings");
    public NotifyIcon Icon => Field<NotifyIcon>("_icon");

    /// <summary>The menu item whose text starts so, anywhere in the tray menu.</summary>
    public ToolStripMenuItem Item(string text) => Find(text, Icon.ContextMenuStrip.Items) ?? throw new InvalidOperationException(text);

    static ToolStripMenuItem? Find(string text, ToolStripItemCollection items) => items.OfType<ToolStripMenuItem>()
        .Select(i => i.Text.StartsWith(text) ? i : Find(text, i.DropDownItems)).FirstOrDefault(i => i is not null);

    /// <summary>Types the line and waits until the field reads <paramref name="expected"/>.</summary>
    public void TypeAndExpect(string line, string expected)
    {
        TestEnv.Type(line);
        TestEnv.Pump(() => TestEnv.Field == expected);
        Assert.Equal(expected, TestEnv.Field);
    }

    public void Dispose() => Tray.ExitThread();
}
