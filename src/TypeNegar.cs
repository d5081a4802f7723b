using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.VisualBasic;

namespace TypeNegar;

internal sealed partial class TrayContext : ApplicationContext
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private readonly NotifyIcon _icon;
    private readonly KeyboardWatcher _watcher;
    private readonly Dictionaries _dict;

    private static System.Drawing.Icon? _onIcon, _offIcon;
    private readonly WordBankSync _sync;
    private bool _writing;

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint h);
    private readonly Control _ui = new();
    private readonly Settings _settings = Settings.Load();

    public TrayContext()
    {
        // This must run before _ui is handed to the watcher and the sync client, so their later
        // BeginInvoke calls and the _ui.Handle used below have a handle to post to.
        _ui.CreateControl();  // UI thread marshaling
        _dict = new Dictionaries();
        _dict.PreloadLanguageModels();
        _watcher = new KeyboardWatcher(_dict, _ui) { Enabled = _settings.Enabled, LayoutFix = _settings.LayoutFix, TypoFix = _settings.TypoFix, PersianCleanup = _settings.PersianCleanup, DoubleShift = _settings.DoubleShift, ToolShortcuts = _settings.ToolShortcuts };
        ApplySnippets();

        var enabled = new ToolStripMenuItem("فعال", null, (s, e) => Toggle((ToolStripMenuItem)s!)) { Checked = _settings.Enabled };
        var layoutFix = new ToolStripMenuItem("اصلاح زبان کیبورد (فارسی ↔ انگلیسی)", null, (s, e) => { _watcher.LayoutFix = _settings.LayoutFix = ((ToolStripMenuItem)s!).Checked = !_settings.LayoutFix; _settings.Save(); }) { Checked = _settings.LayoutFix };
        var typo = new ToolStripMenuItem("اصلاح غلط تایپی", null, (s, e) => { _watcher.TypoFix = _settings.TypoFix = ((ToolStripMenuItem)s!).Checked = !_settings.TypoFix; _settings.Save(); }) { Checked = _settings.TypoFix };
        var cleanup = new ToolStripMenuItem("مرتب\u200Cسازی متن فارسی (نیم\u200Cفاصله، ی و ک)", null, (s, e) => { _watcher.PersianCleanup = _settings.PersianCleanup = ((ToolStripMenuItem)s!).Checked = !_settings.PersianCleanup; _settings.Save(); }) { Checked = _settings.PersianCleanup };
        var notify = new ToolStripMenuItem("نمایش اعلان", null, (s, e) => { _settings.Notify = ((ToolStripMenuItem)s!).Checked = !_settings.Notify; _settings.Save(); }) { Checked = _settings.Notify };
        var startup = new ToolStripMenuItem("اجرا با ویندوز", null, (s, e) => ToggleStartup((ToolStripMenuItem)s!)) { Checked = IsStartup() };
        var undo = new ToolStripMenuItem("برگرداندن آخرین اصلاح (Ctrl+Z)", null, (s, e) => UndoAndLearn(fromMenu: true));
        _sync = new WordBankSync(_dict, _settings, _ui);
        var syncStatus = new ToolStripMenuItem(_settings.OnlineSync ? "در انتظار همگام\u200Cسازی…" : "بانک آنلاین خاموش است") { Enabled = false };
        var syncNow = new ToolStripMenuItem("همگام\u200Cسازی الان", null, async (s, e) => { syncStatus.Text = "در حال همگام\u200Cسازی…"; await _sync.RunAsync(force: true); }) { Enabled = _settings.OnlineSync };
        var syncToggle = new ToolStripMenuItem("اتصال به بانک آنلاین کلمات", null, async (s, e) =>
        {
            var item = (ToolStripMenuItem)s!;
            _settings.OnlineSync = item.Checked = !_settings.OnlineSync;
            _settings.Save();
            syncNow.Enabled = _settings.OnlineSync;
            syncStatus.Text = _settings.OnlineSync ? "در حال همگام\u200Cسازی…" : "بانک آنلاین خاموش است";
            if (_settings.OnlineSync) await _sync.RunAsync(force: true);
        }) { Checked = _settings.OnlineSync };
        var serverUrl = new ToolStripMenuItem("آدرس سرور بانک کلمات…", null, (s, e) =>
        {
            var url = Interaction.InputBox("آدرس سرور بانک کلمات:", "تایپ\u200Cنگار", _settings.ServerUrl);
            // A cancelled or invalid entry fails TryCreate and leaves the address unchanged. Only
            // absolute http/https URLs are stored, with trailing slashes removed.
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme is "https" or "http")) { _settings.ServerUrl = url.TrimEnd('/'); _settings.Save(); }
        });
        _sync.StatusChanged += st => syncStatus.Text = st;
        var syncMenu = new ToolStripMenuItem("بانک کلمات");
        syncMenu.DropDownItems.AddRange(new ToolStripItem[] { syncToggle, syncNow, serverUrl, new ToolStripSeparator(), syncStatus });
        syncMenu.DropDown.RightToLeft = RightToLeft.Yes;
        _watcher.Filter = new AppFilter(_settings);
        var selection = new SelectionConverter(_watcher);
        _watcher.SelectionRequested += async () =>
        {
            if (!_watcher.Enabled) return;
            try { await selection.ConvertSelectionAsync(); } catch { }
        };
        var selShift = new ToolStripMenuItem("تبدیل کلمه یا متن انتخاب\u200Cشده: دو بار Shift (یا Pause)", null, (s, e) => { _watcher.DoubleShift = _settings.DoubleShift = ((ToolStripMenuItem)s!).Checked = !_settings.DoubleShift; _settings.Save(); }) { Checked = _settings.DoubleShift };
        _watcher.DateRequested += async () =>
        {
            // انتظار محدود تا کلیدهای کمکی رها شوند
            for (int i = 0; i < 50 && Control.ModifierKeys != Keys.None; i++) await Task.Delay(20);
            _watcher.TypeText(PersianText.JalaliShort(DateTime.Now));
        };
        _watcher.ToolConvertRequested += async () =>
        {
            try { await selection.ReplaceSelectionAsync(PersianText.Convert, switchLayout: false); } catch { }
        };
        var writer = new WritingClient(_settings);
        // This is shown only during a remote rewrite. Local conversions with nothing selected stay
        // silent.
        selection.NothingSelected += () => { if (_writing) Balloon("ابتدا متن را انتخاب کنید."); };
        selection.ResultOnClipboard += () => Balloon("پنجره عوض شده بود؛ متن آماده در کلیپ\u200Cبورد است. با Ctrl+V بگذارید.");
        _watcher.WriteRequested += mode =>
        {
            // Only remote rewrites set _writing. "edit" runs locally and never blocks or is
            // blocked here.
            if (_writing) { Balloon("درخواست قبلی هنوز در حال انجام است…"); return; }
            // The target window is captured before the pick menu takes focus. Picking an item
            // restores it, and it is passed on so the result can go back to the same window.
            nint win = Native.GetForegroundWindow();
            if (mode is not null) { _ = RunWriting(selection, writer, mode, win); return; }
            var pick = new ContextMenuStrip { RightToLeft = RightToLeft.Yes };
            foreach (var (label, m) in new[] { ("لحن رسمی", "formal"), ("لحن اداری", "admin"), ("لحن خودمانی", "casual"), ("ویرایش املا و نشانه\u200Cها", "edit"), ("نامه\u200Cی رسمی", "letter") })
            {
                pick.Items.Add(label, null, (s, e) => { SetForegroundWindow(win); _ = RunWriting(selection, writer, m, win); });
            }
            // منو پس از بسته شدن آزاد می\u200Cشود
            pick.Closed += (s, e) => _ui.BeginInvoke(new Action(() => pick.Dispose()));
            // The tray's own window has to be in front for the popup to take input and close when
            // focus moves away.
            SetForegroundWindow(_ui.Handle);
            pick.Show(Cursor.Position);
        };
        var toolsMenu = new ToolStripMenuItem("ابزارهای متن");
        toolsMenu.DropDown.RightToLeft = RightToLeft.Yes;
        toolsMenu.DropDownItems.AddRange(new ToolStripItem[] {
            new ToolStripMenuItem("متن\u200Cهای آماده…", null, (s, e) => EditSnippets()),
            new ToolStripMenuItem("نامه\u200Cی رسمی از متن انتخاب\u200Cشده: Ctrl+Alt+L") { Enabled = false },
            new ToolStripMenuItem("بازنویسی با لحن دلخواه یا ویرایش: Ctrl+Alt+R") { Enabled = false },
            new ToolStripMenuItem("(این دو، متن انتخاب\u200Cشده را برای پردازش به سرور تایپ\u200Cنگار می\u200Cفرستند)") { Enabled = false },
            new ToolStripSeparator(),
            new ToolStripMenuItem("میانبرها: Ctrl+Alt+D تاریخ امروز، Ctrl+Alt+N تبدیل عدد به حروف و تاریخ به شمسی", null, (s, e) => { _watcher.ToolShortcuts = _settings.ToolShortcuts = ((ToolStripMenuItem)s!).Checked = !_settings.ToolShortcuts; _settings.Save(); }) { Checked = _settings.ToolShortcuts },
        });
        var apps = new ToolStripMenuItem("برنامه\u200Cها");
        apps.DropDown.RightToLeft = RightToLeft.Yes;
        // The menu is built once now and again on each opening, so the entries for the last app
        // and the excluded list are current.
        apps.DropDownOpening += (s, e) => RebuildAppsMenu(apps);
        RebuildAppsMenu(apps);
        var settingsMenu = new ToolStripMenuItem("تنظیمات");
        settingsMenu.DropDownItems.AddRange(new ToolStripItem[] { layoutFix, typo, cleanup, apps, syncMenu, new ToolStripSeparator(), notify, startup });
        settingsMenu.DropDown.RightToLeft = RightToLeft.Yes;
        var menu = new ContextMenuStrip { RightToLeft = RightToLeft.Yes };
        menu.Items.AddRange(new ToolStripItem[] { enabled, settingsMenu, undo, selShift, toolsMenu, new ToolStripSeparator(), new ToolStripMenuItem("خروج", null, (s, e) => ExitThread()) });

        _icon = new NotifyIcon
        {
            Icon = TrayIcon(_settings.Enabled),
            Text = "تایپ\u200Cنگار - اصلاح خودکار تایپ",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.DoubleClick += (s, e) => Toggle(enabled);

        _watcher.UndoRequested += () => UndoAndLearn(fromMenu: false);

        _watcher.Replaced += (from, to) =>
        {
            if (_settings.Notify)
                _icon.ShowBalloonTip(1200, "اصلاح شد", from + "  →  " + to, ToolTipIcon.None);
        };

        if (!_dict.HasPersianChecker)
            _icon.ShowBalloonTip(3000, "تایپ\u200Cنگار",
                "غلط\u200Cیاب فارسی ویندوز نصب نیست؛ از فایل words-fa.txt استفاده می\u200Cشود.", ToolTipIcon.Info);
    }

    void Balloon(string text) => _icon?.ShowBalloonTip(2500, "تایپ\u200Cنگار", text, ToolTipIcon.None);

    async Task RunWriting(SelectionConverter selection, WritingClient writer, string mode, nint window)
    {
        // Local editing needs no server, so it skips the busy flag and the progress balloon.
        if (mode == "edit")   // ویرایش محلی
        {
            try { await selection.ReplaceSelectionAsync(t => PersianText.EditPersian(t, _watcher.CleanPersian), switchLayout: false); } catch { }
            return;
        }
        _writing = true;
        string? error = null;
        try
        {
            await selection.ReplaceSelectionAsync(async t =>
            {
                Balloon("در حال نوشتن… (چند ثانیه)");
                var (done, err) = await writer.RewriteAsync(mode, t);
                // The writer's error is captured here and shown only after _writing is cleared.
                error = err;
                return done;
            }, switchLayout: false, window);
        }
        catch { error ??= "کار انجام نشد."; }
        finally { _writing = false; }
        if (error is not null) Balloon(error);
    }

    void ApplySnippets()
    {
        // The settings map is copied with a case-insensitive comparer, and null snippets count as
        // empty. An empty map sets the lookup to null so the watcher does no lookup at all.
        var map = new Dictionary<string, string>(_settings.Snippets ?? new(), StringComparer.OrdinalIgnoreCase);
        // Placeholders are filled at expansion time, so date values reflect the moment of typing.
        _watcher.SnippetLookup = map.Count == 0 ? null : key => map.TryGetValue(key, out var text) ? PersianText.FillPlaceholders(text, DateTime.Now) : null;
    }

    void EditSnippets()
    {
        using var form = new SnippetsForm(_settings.Snippets ?? new());
        if (form.ShowDialog() != DialogResult.OK || form.Result is null) return;
        _settings.Snippets = form.Result;
        _settings.Save();
        ApplySnippets();
    }

    private void Toggle(ToolStripMenuItem item)
    {
        // The new checked state drives the watcher, the saved setting and the icon together.
        _watcher.Enabled = _settings.Enabled = item.Checked = !item.Checked;
        _settings.Save();
        _icon.Icon = TrayIcon(item.Checked);
    }

    /// <summary>
    /// منوی «برنامه\u200Cها» هر بار که باز می\u200Cشود تازه ساخته می\u200Cشود: گزینه\u200Cی «غیرفعال در …» برای آخرین برنامه
    /// و فهرست برنامه\u200Cهای غیرفعال که با یک کلیک دوباره فعال می\u200Cشوند.
    /// </summary>
    private void RebuildAppsMenu(ToolStripMenuItem apps)
    {
        apps.DropDownItems.Clear();
        apps.DropDownItems.Add(new ToolStripMenuItem("توقف خودکار در بازی و نمایش تمام\u200Cصفحه", null,
            (s, e) => { _settings.PauseInFullScreen = !_settings.PauseInFullScreen; _settings.Save(); })
            { Checked = _settings.PauseInFullScreen });
        var last = _watcher.LastApp;
        // No entry is offered when no app has been seen yet, or when the last app is already
        // excluded.
        if (last.Length > 0 && !_watcher.Filter.IsExcluded(last))
            apps.DropDownItems.Add(new ToolStripMenuItem($"غیرفعال در «{last}»", null, (s, e) =>
            {
                _settings.ExcludedApps.Add(last); _settings.Save();
                if (_settings.Notify) _icon.ShowBalloonTip(1500, "تایپ\u200Cنگار", $"در «{last}» دیگر متنی تغییر نمی\u200Cکند.", ToolTipIcon.None);
            }));
        if (_settings.ExcludedApps.Count > 0)
        {
            apps.DropDownItems.Add(new ToolStripSeparator());
            apps.DropDownItems.Add(new ToolStripMenuItem("غیرفعال در این برنامه\u200Cها (کلیک = فعال کردن):") { Enabled = false });
            // The loop runs over a snapshot. Removal is case-insensitive, so entries that differ
            // only in case are all removed together.
            foreach (var app in _settings.ExcludedApps.ToList())
                apps.DropDownItems.Add(new ToolStripMenuItem("   " + app, null,
                    (s, e) => { _settings.ExcludedApps.RemoveAll(x => string.Equals(x, app, StringComparison.OrdinalIgnoreCase)); _settings.Save(); }));
        }
    }

    private void UndoAndLearn(bool fromMenu)
    {
        // Words are compared by position. Every old word that changed, or has no counterpart after
        // the fix, is learned as a user word, so the same fix is not made again. A word counts as
        // Persian if any character falls in U+0600–U+06FF. For example, "salam donya" fixed to
        // "سلام donya" learns only "salam", as a non-Persian word.
        if (_watcher.Last is not { } lastFix) return;
        var (before, after, _) = lastFix;
        var oldWords = before.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var newWords = after.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < oldWords.Length; i++)
            if (i >= newWords.Length || oldWords[i] != newWords[i])
                _dict.AddUserWord(oldWords[i].Any(c => c is >= '\u0600' and <= '\u06FF'), oldWords[i]);
        // Learning happens right away, before the undo. The undo itself is posted to the UI
        // thread.
        _ui.BeginInvoke(new Action(async () =>
        {
            // تأخیر کوتاه تا بسته شدن منو
            if (fromMenu) await Task.Delay(300);
            await _watcher.UndoLastAsync();
            if (_settings.Notify)
                _icon.ShowBalloonTip(1500, "برگردانده شد", "دیگر این کلمه را تغییر نمی\u200Cدهم.", ToolTipIcon.None);
        }));
    }

    private static bool IsStartup()
    {
        // A missing Run key reads as not registered.
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);   // فقط خواندن
        return key?.GetValue(nameof(TypeNegar)) is not null;
    }

    private static void ToggleStartup(ToolStripMenuItem item)
    {
        // CreateSubKey opens the key writable and creates it if absent.
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey)!;
        if (item.Checked) key.DeleteValue(nameof(TypeNegar), throwOnMissingValue: false);
        else key.SetValue(nameof(TypeNegar), "\"" + Application.ExecutablePath + "\"");
        // The checkmark flips only after the registry write returns, so a throwing write leaves it
        // as it was.
        item.Checked = !item.Checked;
    }

    protected override void ExitThreadCore()
    {
        // The watcher is disposed first so no more keyboard events reach the icon.
        _watcher.Dispose();
        _sync.Dispose();
        // The icon is hidden before it is disposed so it does not linger in the tray.
        _icon.Visible = false;
        _icon.Dispose();
        base.ExitThreadCore();
    }
}
