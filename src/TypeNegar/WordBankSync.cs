/*
 * Keeps a local word bank in step with a server on a timer. Each run first posts queued local
 * additions from a pending-upload file in batches, then pulls paged changes after the stored
 * version and applies them on the UI thread. Runs are gated by `Due` or `force` and by an
 * interlocked flag, so only one runs at a time. The sync time and version are saved in settings as
 * each step completes. Status text is stored and raised to listeners through the UI control, and
 * network, timeout, IO and JSON failures set an offline status instead of throwing.
 */
namespace TypeNegar;

using System.Net.Http.Json;

/// <summary>Background sync of the local word bank with the server.</summary>
internal sealed class WordBankSync : IDisposable
{
    /// <summary>
    /// One server change; `Deleted` marks a removal rather than an addition.
    /// </summary>
    private record Change(string Lang, string Text, bool Deleted);

    /// <summary>
    /// `Last` is the version to resume after; `More` says another page follows.
    /// </summary>
    private record ChangePage(List<Change> Words, long Last, bool More);

    private readonly Dictionaries _dict;
    private readonly Settings _settings;
    private readonly Control _ui;
    private readonly System.Threading.Timer _timer;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(5) };
    /// <summary>
    /// Holds 1 while a run is in progress and 0 otherwise; it is swapped with `Interlocked` so
    /// timer and forced calls cannot overlap.
    /// </summary>
    private int _running;
    /// <summary>
    /// Lets the first timer tick sync regardless of elapsed days; it is cleared only after a
    /// successful run.
    /// </summary>
    private bool _startupSyncPending;

    public event Action<string>? StatusChanged;
    public string Status { get; private set; } = "همگام\u200Cسازی هنوز انجام نشده";

    /// <summary>The timer first fires shortly after start, then hourly; <see cref="Due"/> decides whether a sync runs.</summary>
    public WordBankSync(Dictionaries dict, Settings settings, Control ui)
    {
        _dict = dict;
        _settings = settings;
        _ui = ui;
        _startupSyncPending = true;
        _timer = new System.Threading.Timer(OnTimer, null, TimeSpan.FromSeconds(30), TimeSpan.FromHours(1));
    }

    /// <summary>Stable identifier of the installation, derived from the Windows machine GUID;
    /// the fallback id from the settings is used if the registry is unavailable.</summary>
    public static Guid ClientId(Settings s)
    {
        try
        {
            // Opens the 64-bit registry view explicitly, so a 32-bit process still reads the
            // machine's own `MachineGuid`.
            using var key = Microsoft.Win32.RegistryKey
                .OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (key?.GetValue("MachineGuid") is string machine && machine.Length > 0)
            {
                // Hashing with a fixed prefix keeps the raw machine GUID out of requests; the
                // first 16 of the 32 SHA-256 bytes form the `Guid`.
                var hash = System.Security.Cryptography.SHA256.Create().ComputeHash(
                    System.Text.Encoding.UTF8.GetBytes("TypeNegar|wordbank|" + machine));
                return new Guid(hash.Take(16).ToArray());
            }
        }
        catch { }
        return s.FallbackClientId;
    }

    /// <summary>
    /// True when there has been no sync yet, when at least `SyncDays` have passed (minimum 1, so
    /// `SyncDays` 0 still waits a day), or on the first run after start.
    /// </summary>
    private bool Due =>
        _settings.LastSync is not { } last ||
        DateTimeOffset.Now - last >= TimeSpan.FromDays(Math.Max(1, _settings.SyncDays)) ||
        _startupSyncPending;

    public async Task RunAsync(bool force)
    {
        // `force` only skips the `Due` check; with `OnlineSync` off nothing runs.
        if (!_settings.OnlineSync || (!force && !Due)) return;
        // `Exchange` returns the previous value, so a second caller sees 1 and leaves without
        // resetting the flag.
        if (Interlocked.Exchange(ref _running, 1) == 1) return; // already running
        try
        {
            var baseUrl = _settings.ServerUrl.TrimEnd('/') + "/api/words/";
            var sent = await UploadAsync(baseUrl);
            var received = await DownloadAsync(baseUrl);
            // Reached only when both steps succeed; after a failure `Due` stays true for the next
            // tick.
            _settings.LastSync = DateTimeOffset.Now;
            _settings.Save();
            _startupSyncPending = false;
            SetStatus($"آخرین همگام\u200Cسازی: {DateTime.Now:HH:mm} — {sent} ارسال، {received} دریافت");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or System.Text.Json.JsonException)
        {
            SetStatus("بانک آنلاین در دسترس نیست؛ از بانک لوکال استفاده می\u200Cشود");
        }
        finally
        {
            Interlocked.Exchange(ref _running, 0);
        }
    }

    private async Task<int> UploadAsync(string baseUrl)
    {
        var file = Dictionaries.PendingUploadFile;
        if (!File.Exists(file)) return 0;

        // Only lines containing a tab count as lang-tab-text entries, and duplicates are dropped
        // before batching.
        var lines = File.ReadAllLines(file).Where(l => l.Contains('\t')).Distinct().ToList();
        var sent = 0;
        var client = ClientId(_settings).ToString();
        while (lines.Count > 0)
        {
            // For example, 450 lines go out as batches of 200, 200 and 50.
            var batch = lines.Take(200).ToList();
            var payload = new
            {
                clientId = client,
                items = batch.Select(l => l.Split(new[] { '\t' }, 2)).Select(p => new { lang = p[0], text = p[1] })
            };
            using var response = await _http.PostAsJsonAsync(baseUrl + "submit", payload);
            // On a rate-limit reply the items stay queued for the next attempt.
            if (response.StatusCode == (System.Net.HttpStatusCode)429) break;
            response.EnsureSuccessStatusCode();
            sent += batch.Count;
            lines.RemoveRange(0, batch.Count);
            // Rewriting the file after each accepted batch means a later failure resends only the
            // lines not yet accepted.
            File.WriteAllLines(file, lines);
        }
        return sent;
    }

    private async Task<int> DownloadAsync(string baseUrl)
    {
        var received = 0;
        ChangePage? page;
        do
        {
            // Changes arrive in pages; keep pulling until the server says we are caught up.
            page = await _http.GetFromJsonAsync<ChangePage>(
                $"{baseUrl}changes?after={_settings.LastVersion}&take=10000");
            if (page?.Words == null) break;
            if (page.Words.Count > 0)
            {
                // The dictionaries are read by the conversion engine on the UI thread; apply there.
                var changes = page.Words.Select(w => (w.Lang, w.Text, w.Deleted)).ToList();
                _ui.Invoke(() => _dict.ApplyBankChanges(changes));
                received += changes.Count;
            }
            // The version is saved per page, so an interrupted download resumes after the last
            // page it applied.
            _settings.LastVersion = page.Last;
            _settings.Save();
        }
        while (page.More);
        return received;
    }

    private void SetStatus(string s)
    {
        Status = s;
        // `BeginInvoke` posts without blocking, so handlers run on the UI thread even when the
        // call comes from the timer thread.
        _ui.BeginInvoke(() => StatusChanged?.Invoke(s));
    }

    public void Dispose()
    {
        _timer.Dispose();
        _http.Dispose();
    }

    /// <summary>
    /// `RunAsync` catches the expected network failures itself, so the timer callback starts it
    /// without awaiting.
    /// </summary>
    private void OnTimer(object? state) => _ = RunAsync(false);
}
