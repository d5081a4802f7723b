using System.Diagnostics;
using Microsoft.Win32;

namespace TypeNegar;

/// <summary>
/// نصب/حذف تمیز برای استفاده عمومی: کپی در AppData، میانبر Start Menu، ثبت در
/// «Apps & features» ویندوز (uninstall واقعی با Add/Remove Programs) و راه‌اندازی با ویندوز.
/// اگر نخواهید، نسخه پرتابل را اجرا کنید.
/// </summary>
static class Installer
{
    const string AppName = "TypeNegar";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TypeNegar";
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    static string InstallDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", AppName);
    static string InstalledExe => Path.Combine(InstallDir, $"{AppName}.exe");
    static string Shortcut => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), $"{AppName}.lnk");
    static string CurrentExe => Application.ExecutablePath;
    static string Version => typeof(Installer).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    static bool IsInstalledCopy => string.Equals(
        Path.GetFullPath(CurrentExe), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase);

    /// <summary>مهاجرت تنظیمات/ثبت‌های قدیمی (SwitchType و نسخه‌های آزمایشی قبل از نام رسمی).</summary>
    public static void MigrateOldNames()
    {
        try
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var old = Path.Combine(appData, "SwitchType");
            var cur = Path.Combine(appData, AppName);
            if (Directory.Exists(old) && !Directory.Exists(cur)) Directory.Move(old, cur);

            using var run = Registry.CurrentUser.OpenSubKey(RunKey, true);
            foreach (var oldName in new[] { "SwitchType", "LayoutFixer" })
            {
                if (run?.GetValue(oldName) is null) continue;
                run.DeleteValue(oldName, false);
                if (IsInstalledCopy || run.GetValue(AppName) is null) run.SetValue(AppName, $"\"{CurrentExe}\"");
            }
        }
        catch { }
    }

    /// <returns>true اگر برنامه باید بسته شود (نصب/حذف انجام شد یا لغو شد)</returns>
    public static bool HandleStartup(string[] args)
    {
        if (args.Contains("--uninstall"))
        {
            Uninstall();
            return true;
        }

        // نصب فقط وقتی لازم است که برنامه پرتابل (می‌تواند پاک/جابه‌جا شود) و نسخه نصب‌شده نباشیم
        if (args.Contains("--portable") || IsInstalledCopy) return false;
        var embedded = File.Exists(Path.Combine(AppContext.BaseDirectory, $"{AppName}.dll"));
        if (embedded) return false;

        var ask = MessageBox.Show(
            File.Exists(InstalledExe)
                ? $"نسخه {Version} تایپ\u200Cنگار نصب شود؟ (نسخه فعلی جایگزین می‌شود)"
                : "تایپ\u200Cنگار روی این ویندوز نصب شود؟\n\n• میانبر در منوی Start\n• اجرا همراه با ویندوز\n• حذف از طریق Apps & features",
            "نصب تایپ\u200Cنگار", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
        if (ask == DialogResult.Cancel) return true;
        if (ask == DialogResult.No) return false;

        try
        {
            StopInstalledInstance(); // آپدیت: نسخه قبلی را خاموش کن تا فایل قفل نباشد
            Directory.CreateDirectory(InstallDir);
            File.Copy(CurrentExe, InstalledExe, true);
            CreateShortcut();
            Register();
            Process.Start(new ProcessStartInfo(InstalledExe) { UseShellExecute = true });
            MessageBox.Show("تایپ\u200Cنگار نصب شد و در system tray اجرا شد.", "نصب تایپ\u200Cنگار",
                MessageBoxButtons.OK, MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
        }
        catch (Exception ex)
        {
            MessageBox.Show("نصب انجام نشد:\n" + ex.Message, "نصب تایپ\u200Cنگار", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        return true;
    }

    static void StopInstalledInstance()
    {
        // اگر نسخه‌ای از برنامه در حال اجرا باشد (به جز همین فرایند) خاموشش می‌کنیم
        foreach (var p in Process.GetProcessesByName(AppName))
        {
            if (p.Id == Process.GetCurrentProcess().Id) continue;
            try { p.Kill(); p.WaitForExit(3000); } catch { }
        }
    }

    /// <summary>میانبر ویندوز از طریق WScript.Shell COM (بدون وابستگی به کتابخانه اضافه).</summary>
    static void CreateShortcut()
    {
        Type? shellType;
        try { shellType = Type.GetTypeFromProgID("WScript.Shell"); }
        catch (NotImplementedException) { return; }   // no COM activation (Mono)
        if (shellType is null) return;
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic link = shell.CreateShortcut(Shortcut);
        link.TargetPath = InstalledExe;
        link.WorkingDirectory = InstallDir;
        link.Description = "تایپ\u200Cنگار – اصلاح خودکار زبان کیبورد و غلط تایپی";
        link.Save();
    }

    static void Register()
    {
        using (var k = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            k.SetValue("DisplayName", AppName);
            k.SetValue("DisplayVersion", Version);
            k.SetValue("Publisher", AppName);
            k.SetValue("DisplayIcon", InstalledExe);
            k.SetValue("InstallLocation", InstallDir);
            k.SetValue("UninstallString", $"\"{InstalledExe}\" --uninstall");
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            k.SetValue("EstimatedSize", (int)(new FileInfo(InstalledExe).Length / 1024), RegistryValueKind.DWord);
        }
        using var run = Registry.CurrentUser.CreateSubKey(RunKey);
        run.SetValue(AppName, $"\"{InstalledExe}\"");
    }

    static void Uninstall()
    {
        var ask = MessageBox.Show(
            "تایپ\u200Cنگار حذف شود؟\n(کلمات یادگرفته‌شده و تنظیمات شما نگه داشته می‌شوند)",
            "حذف تایپ\u200Cنگار", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2,
            MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
        if (ask != DialogResult.Yes) return;

        StopInstalledInstance();
        try { File.Delete(Shortcut); } catch { }
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        using (var run = Registry.CurrentUser.OpenSubKey(RunKey, true))
            run?.DeleteValue(AppName, false);

        // پاک‌سازی فایل‌های باینری برنامه با یک cmd پنهان بعد از خروج (لازم نیست پوشه دستی خالی شود)
        Process.Start(new ProcessStartInfo(
            "cmd.exe", $"/c timeout /t 2 /nobreak >nul & rmdir /s /q \"{InstallDir}\"")
        { CreateNoWindow = true, UseShellExecute = false });
    }
}
