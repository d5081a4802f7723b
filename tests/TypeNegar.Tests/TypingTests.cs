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
    public void AnAppIsDisabledAndEnabledFromTheMenuAndFullScreenPauses()
    {
        using var app = new TrayApp();
        app.TypeAndExpect("hello ", "hello ");
        var apps = app.Item("برنامه\u200Cها");
        apps.ShowDropDown();
        app.Item("غیرفعال در «" + app.Watcher.LastApp).PerformClick();
        app.TypeAndExpect("ljk ", "hello ljk ");
        apps.HideDropDown();
        apps.ShowDropDown();   // rebuilt on opening
        app.Item("   " + app.Watcher.LastApp).PerformClick();
        app.TypeAndExpect("ljk ", "hello ljk متن ");
        apps.HideDropDown();

        app.TypeAndExpect("{Full}{Ctrl+A}{Back}{en}ljk ", "ljk ");
        app.Item("توقف خودکار").PerformClick();
        app.TypeAndExpect("ljk {Full}", "ljk متن ");
    }

    [Fact]
    public void MenuTogglesAreKeptAndObeyed()
    {
        using var app = new TrayApp();
        var on = app.Icon.Icon;
        app.Item("فعال").PerformClick();
        Assert.NotSame(on, app.Icon.Icon);
        app.TypeAndExpect("ohki ", "ohki ");
        app.Item("فعال").PerformClick();
        app.TypeAndExpect("ohki ", "ohki خانه ");

        var toggles = new (string, Func<Settings, bool>)[] { ("اصلاح زبان", s => s.LayoutFix), ("اصلاح غلط", s => s.TypoFix),
            ("مرتب\u200Cسازی", s => s.PersianCleanup), ("نمایش اعلان", s => s.Notify), ("تبدیل کلمه", s => s.DoubleShift), ("میانبرها", s => s.ToolShortcuts) };
        foreach (var (label, setting) in toggles)
        {
            app.Item(label).PerformClick();
            Assert.False(setting(Settings.Load()), label);
        }
        var w = app.Watcher;
        Assert.False(w.LayoutFix || w.TypoFix || w.PersianCleanup || w.DoubleShift || w.ToolShortcuts);
        var startup = app.Item("اجرا با ویندوز");
        var was = startup.Checked;
        startup.PerformClick();
        using var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        Assert.Equal(!was, run?.GetValue("TypeNegar") is not null);
    }

    [Fact]
    public void SnippetEditorSavesASnippetThatThenExpands()
    {
        using var app = new TrayApp();
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            if (Application.OpenForms.OfType<SnippetsForm>().FirstOrDefault() is not { } form) return;
            timer.Stop();
            form.Controls.OfType<DataGridView>().Single().Rows.Add("ممن", "ممنون از شما");
            form.DialogResult = DialogResult.OK;
        };
        timer.Start();
        app.Item("متن\u200Cهای آماده").PerformClick();
        Assert.Equal("ممنون از شما", Settings.Load().Snippets["ممن"]);
        app.TypeAndExpect("{fa}ممن ", "ممنون از شما ");
    }

    [Fact]
    public void LetterShortcutSendsTheSelectionToTheServerAndPastesTheAnswer()
    {
        string asked = "";
        using var server = TestEnv.Serve((path, body) => (200, path == "/api/write" && (asked = body) != "" ? "{\"text\":\"نامه\"}" : ""), out var url);
        using var app = new TrayApp(s => s.ServerUrl = url);
        app.TypeAndExpect("{fa}متن{Shift+Home}{Ctrl+Alt+L}", "نامه");
        Assert.Contains("\"mode\":\"letter\",\"text\":\"متن\"", System.Text.RegularExpressions.Regex.Unescape(asked));

        using var portal = TestEnv.Serve((_, _) => (200, "<html>sign in</html>"), out var portalUrl);   // a success that is not JSON
        var writer = new WritingClient(new Settings { ServerUrl = portalUrl });
        Assert.Equal((null, "پاسخی دریافت نشد."), Task.Run(() => writer.RewriteAsync("letter", "متن")).Result);
    }

    [Fact]
    public void PlanFlipsByTheListsThenTheModelThenTheMajority()
    {
        using var app = new TrayApp();
        var (words, flipped) = app.Watcher.Plan(new[] { ("hello", "اثممخ"), ("sghl", "سلام"), ("nkdh", "دنیا"), ("Ha\\cohki", "آشپزخانه") }, false);
        Assert.Equal(new[] { "hello", "سلام", "دنیا", "آشپزخانه" }, words);   // the last is undecided and follows the majority
        Assert.Equal(3, flipped);
        Assert.Equal("Ha\\cohki", app.Watcher.Plan(new[] { ("Ha\\cohki", "آشپزخانه") }, false).Words[0]);
        Assert.Equal("winter", app.Watcher.Plan(new[] { ("صهدفثق", "winter") }, true).Words[0]);   // by the letter model
    }
}
