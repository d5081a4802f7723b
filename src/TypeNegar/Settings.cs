/*
 * Settings are read from and written to a JSON file under the application data folder. Load
 * deserializes it, and properties missing from the file keep their initializer defaults. If
 * reading or parsing throws, Load writes fresh defaults back. Save serializes the whole object
 * under a shared lock and ignores write failures.
 */
using System.Text.Json;

namespace TypeNegar;

/// <summary>
/// Persistent settings, saved in %APPDATA%\TypeNegar\settings.json.
/// </summary>
sealed class Settings
{
    /// <summary>
    /// Static, so saves from every instance in the process are serialized. Load does not take it.
    /// </summary>
    static readonly object Gate = new();
    static string Path => System.IO.Path.Combine(Dictionaries.DataDir, "settings.json");

    public bool Enabled { get; set; } = true;
    public bool Notify { get; set; } = true;
    public bool LayoutFix { get; set; } = true;
    public bool TypoFix { get; set; } = true;
    public bool PersianCleanup { get; set; } = true;
    public bool DoubleShift { get; set; } = true;
    public bool ToolShortcuts { get; set; } = true;
    public Dictionary<string, string> Snippets { get; set; } = new()
    {
        ["ددد"] = "{تاریخ}",
        ["بااحترام"] = "با سلام و احترام،",
    };
    public bool PauseInFullScreen { get; set; } = true;
    public List<string> ExcludedApps { get; set; } =
        ["KeePass", "KeePassXC", "1Password", "Bitwarden", "mstsc"];

    public bool OnlineSync { get; set; } = false;
    public string ServerUrl { get; set; } = "https://sync.example";
    public int SyncDays { get; set; } = 3;
    public DateTimeOffset? LastSync { get; set; }
    public long LastVersion { get; set; } = 0;
    /// <summary>
    /// Generated at construction. A value stored in the file replaces it on load, while a file
    /// lacking the key yields a new one each load.
    /// </summary>
    public Guid FallbackClientId { get; set; } = Guid.NewGuid();

    public static Settings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<Settings>(File.ReadAllText(Path)) ?? new Settings();
        }
        catch
        {
            // Never block startup because of a missing or damaged settings file.
            var s = new Settings();
            // Writing the defaults overwrites an unreadable file, so a later Load can parse it.
            s.Save();
            return s;
        }
    }

    public void Save()
    {
        lock (Gate)
        {
            try
            {
                File.WriteAllText(Path, JsonSerializer.Serialize(this,
                    new JsonSerializerOptions { WriteIndented = true }));
            }
            catch
            {
                // If the settings folder is unwritable, we silently drop the change.
            }
        }
    }
}
