namespace TypeNegar;

/// <summary>Where nothing is changed: the excluded apps, and full-screen windows (games, presentations) when asked.</summary>
sealed class AppFilter
{
    readonly Settings _settings;

    public AppFilter(Settings settings) => _settings = settings;

    /// <summary>Whether the app (process name without .exe) is in the excluded list.</summary>
    public bool IsExcluded(string app) =>
        _settings.ExcludedApps.Any(x => string.Equals(x, app, StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether the watcher leaves this window alone.</summary>
    public bool LeaveAlone(string app, nint window)
    {
        if (IsExcluded(app)) return true;
        if (!_settings.PauseInFullScreen || !Native.GetWindowRect(window, out var r)) return false;
        var rect = Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
        return rect.Contains(Screen.FromRectangle(rect).Bounds);
    }
}
