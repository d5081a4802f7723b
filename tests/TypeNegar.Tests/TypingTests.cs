namespace TypeNegar.Tests;

/// <summary>The jobs that run through the keyboard, typed on the user32 stand-in into the tray program.</summary>
public class TypingTests
{
    const nint Persian = 0x04290429;
    static nint Layout => Native.GetKeyboardLayout(Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out _));

    [Fact]
    public void WrongLayoutIsFixedThenUndoneAndLearned()
    {
        using var app = new TrayApp();
        (string, string)? shown = null;
        app.Watcher.Replaced += (from, to) => shown = (from, to);
        app.TypeAndExpect("sghl ", "سلام ");
        Assert.Equal(Persian, Layout);
        TestEnv.Pump(() => shown is not null);
        Assert.Equal(("sghl", "سلام"), shown);
        app.TypeAndExpect("{Ctrl+Z}", "sghl ");
        Assert.NotEqual(Persian, Layout);
        app.TypeAndExpect("sghl ", "sghl sghl ");   // learned
    }

    [Fact]
    public void TyposAndPersianSpacingAreFixed()
    {
        using var app = new TrayApp();
        app.TypeAndExpect("keybaord ", "keyboard ");
        app.TypeAndExpect("{Ctrl+A}{Back}{fa}کتابها می روم ", "کتاب\u200Cها می\u200Cروم ");
    }

    [Fact]
    public void SnippetExpandsWithTheDate()
    {
        using var app = new TrayApp();
        app.TypeAndExpect("nnn ", PersianText.JalaliShort(DateTime.Now) + " ");
    }

    [Fact]
    public void DoubleShiftConvertsTheSelection()
    {
        using var app = new TrayApp(s => s.LayoutFix = false);
        app.TypeAndExpect("sghl nkdh{Shift+Home}{Shift}{Shift}", "سلام دنیا");
        Assert.True(TestEnv.Pump(() => Layout == Persian));
        Assert.Equal("سلام دنیا hello", new SelectionConverter(app.Watcher).ConvertText("سلام nkdh hello"));
    }

    [Fact]
    public void ShortcutsTypeTheDateAndNumbersInWords()
    {
        using var app = new TrayApp();
        var date = PersianText.JalaliShort(DateTime.Now);
        app.TypeAndExpect("{Ctrl+Alt+D}", date);
        app.TypeAndExpect("{Enter}1250{Shift+Home}{Ctrl+Alt+N}", date + "\nهزار و دویست و پنجاه");
    }

    [Fact]
    public void AnAppIsDisabledAndEnabledFromTheMenu()
    {
        using var app = new TrayApp();
        app.TypeAndExpect("hello ", "hello ");
        var apps = app.Item("برنامه\u200Cها");
        apps.ShowDropDown();
        app.Item("غیرفعال در «" + app.Watcher.LastApp).PerformClick();
        app.TypeAndExpect("sghl ", "hello sghl ");
        apps.HideDropDown();
        apps.ShowDropDown();   // rebuilt on opening
        app.Item("   " + app.Watcher.LastApp).PerformClick();
        app.TypeAndExpect("sghl ", "hello sghl سلام ");
        apps.HideDropDown();
    }
}
