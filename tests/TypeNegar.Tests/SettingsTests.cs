namespace TypeNegar.Tests;

public class SettingsTests
{
    [Fact]
    public void SettingsSurviveASaveAndADamagedFileGivesDefaults()
    {
        var path = Path.Combine(Dictionaries.DataDir, "settings.json");
        var s = Settings.Load();
        s.TypoFix = false;
        s.ExcludedApps.Add("notepad");
        s.Snippets["سپ"] = "سپاس";
        s.Save();
        var loaded = Settings.Load();
        Assert.False(loaded.TypoFix);
        Assert.Contains("notepad", loaded.ExcludedApps);
        Assert.Equal("سپاس", loaded.Snippets["سپ"]);

        File.WriteAllText(path, "{ damaged");
        Assert.True(Settings.Load().TypoFix);
        Assert.Contains("\"TypoFix\": true", File.ReadAllText(path));   // replaced by the defaults
        Assert.StartsWith(Path.GetTempPath(), path);
    }
}
