using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace TypeNegar;

/// <summary>
/// Watches the keyboard through a low-level hook. The word being typed is kept in both layouts;
/// Space fixes it (snippet, wrong layout, typo, Persian spacing) by erasing it and typing the fix.
/// The shortcuts are swallowed and raised as events on the UI thread.
/// </summary>
sealed class KeyboardWatcher : IDisposable
{
    const int WH_KEYBOARD_LL = 13, WM_KEYDOWN = 0x100, WM_SYSKEYDOWN = 0x104;
    const uint LLKHF_INJECTED = 0x10, KEYEVENTF_KEYUP = 2, KEYEVENTF_UNICODE = 4;
    /// <summary>How much better (mean log-probability of a trigram) the other reading must score to flip.</summary>
    const double Margin = 0.5;

    readonly Dictionaries _dict;
    readonly Control _ui;
    readonly Native.HookProc _proc;   // kept alive while the hook is set
    readonly nint _hook, _fa, _en;
    readonly StringBuilder _typed = new(), _other = new();
    /// <summary>The earlier words of this line, typed in <see cref="_lineLayout"/>.</summary>
    readonly List<(string Typed, string Flipped)> _line = new();
    nint _lineLayout;
    /// <summary>The word before this one, followed by one Space.</summary>
    string? _prev;
    uint _pid;
    int _shiftUp;
    bool _shiftAlone;

    public bool Enabled { get; set; } = true;
    public bool LayoutFix { get; set; } = true;
    public bool TypoFix { get; set; } = true;
    public bool PersianCleanup { get; set; } = true;
    public bool DoubleShift { get; set; } = true;
    public bool ToolShortcuts { get; set; } = true;
    public Func<string, string?>? SnippetLookup { get; set; }
    public AppFilter Filter { get; set; } = null!;
    public string LastApp { get; private set; } = "";
    /// <summary>The latest fix: the text before and after it, and the layout it was typed in.</summary>
    public (string Before, string After, nint Layout)? Last { get; private set; }

    public event Action? SelectionRequested, DateRequested, ToolConvertRequested, UndoRequested;
    public event Action<string?>? WriteRequested;
    public event Action<string, string>? Replaced;

    public KeyboardWatcher(Dictionaries dict, Control ui)
    {
        _dict = dict;
        _ui = ui;
        _fa = FindLayout(0x29);
        _en = FindLayout(0x09);
        _proc = OnKey;
        _hook = Native.SetWindowsHookExW(WH_KEYBOARD_LL, _proc, 0, 0);
    }

    /// <summary>The installed layout whose primary language id matches, or 0.</summary>
    public static nint FindLayout(int primaryLanguage)
    {
        var list = new nint[Native.GetKeyboardLayoutList(0, null)];
        Native.GetKeyboardLayoutList(list.Length, list);
        return list.FirstOrDefault(h => ((long)h & 0x3FF) == primaryLanguage);
    }

    nint OnKey(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            var key = Marshal.PtrToStructure<Native.KBDLLHOOKSTRUCT>(lParam);
            if ((key.flags & LLKHF_INJECTED) == 0 && OnKey(key.vkCode, (int)wParam is WM_KEYDOWN or WM_SYSKEYDOWN)) return 1;
        }
        return Native.CallNextHookEx(_hook, code, wParam, lParam);
    }

    /// <returns>true when the key is swallowed.</returns>
    bool OnKey(uint vk, bool down)
    {
        if (vk is 0x10 or 0xA0 or 0xA1)   // Shift: two taps with no other key between
        {
            if (down) { _shiftAlone = true; return false; }
            if (_shiftAlone && _shiftUp != 0 && Environment.TickCount - _shiftUp < 400)
            {
                _shiftUp = 0;
                if (DoubleShift) Raise(SelectionRequested);
            }
            else _shiftUp = _shiftAlone ? Environment.TickCount : 0;
            return false;
        }
        if (!down) return false;
        _shiftAlone = false;
        _shiftUp = 0;
        if (vk is 0x11 or 0x12 or >= 0xA2 and <= 0xA5 or 0x5B or 0x5C) return false;   // Ctrl, Alt, Win

        var window = Native.GetForegroundWindow();
        var thread = Native.GetWindowThreadProcessId(window, out var pid);
        NoteApp(pid);
        if (!Enabled || Filter?.LeaveAlone(LastApp, window) == true) { EndLine(); return false; }

        bool ctrl = Native.GetKeyState(0x11) < 0, alt = Native.GetKeyState(0x12) < 0;
        if (vk == 0x13 && DoubleShift) { Raise(SelectionRequested); return true; }   // Pause
        if (ctrl && alt && ToolShortcuts && vk is 0x44 or 0x4E) { Raise(vk == 0x44 ? DateRequested : ToolConvertRequested); return true; }
        if (ctrl && alt && vk is 0x4C or 0x52)
        {
            string? mode = vk == 0x4C ? "letter" : null;
            _ui.BeginInvoke(new Action(() => WriteRequested?.Invoke(mode)));
            return true;
        }
        if (ctrl && !alt && vk == 0x5A && Last is not null) { Raise(UndoRequested); return true; }
        Last = null;
        if (ctrl || alt) { EndLine(); return false; }
        var layout = Native.GetKeyboardLayout(thread);
        if (vk == 0x20) return OnSpace(window, layout);
        if (vk == 0x08)
        {
            if (_typed.Length == 0) EndLine();
            else { _typed.Length--; _other.Length--; }
            return false;
        }

        var state = new byte[256];
        state[0x10] = Native.GetKeyState(0x10) < 0 ? (byte)0x80 : (byte)0;
        if (Char(vk, state, layout) is not char typed) { EndLine(); return false; }   // Enter, Tab, arrows, Home, End, Esc, …
        _typed.Append(typed);
        _other.Append(Char(vk, state, layout == _fa ? _en : _fa) ?? typed);
        return false;
    }

    static char? Char(uint vk, byte[] state, nint hkl)
    {
        var sb = new StringBuilder(8);
        return hkl != 0 && Native.ToUnicodeEx(vk, 0, state, sb, sb.Capacity, 0x4, hkl) == 1 && !char.IsControl(sb[0]) ? sb[0] : null;
    }

    void NoteApp(uint pid)
    {
        if (pid == _pid) return;
        _pid = pid;
        try { LastApp = Process.GetProcessById((int)pid).ProcessName; } catch { LastApp = ""; }
    }

    void EndLine()
    {
        _typed.Clear();
        _other.Clear();
        _line.Clear();
        _prev = null;
    }

    /// <summary>Space ends the word; the first fix that applies replaces it and the Space is swallowed.</summary>
    bool OnSpace(nint window, nint layout)
    {
        string typed = _typed.ToString(), other = _other.ToString();
        _typed.Clear();
        _other.Clear();
        var prev = _prev;
        _prev = null;
        if (typed.Length == 0) return false;
        if (layout != _lineLayout) { _line.Clear(); _lineLayout = layout; }
        _line.Add((typed, other));
        _prev = typed;

        if ((SnippetLookup?.Invoke(typed) ?? SnippetLookup?.Invoke(other)) is string snippet)
        {
            Type(typed.Length, snippet);
            _prev = null;
            return true;
        }
        bool persian = layout == _fa;
        var otherLayout = persian ? _en : _fa;
        string before = typed, after = typed;
        if (LayoutFix && layout != 0 && otherLayout != 0 && Plan(_line, persian).Words[_line.Count - 1] is var planned && planned != typed)
        {
            after = planned;
            Native.PostMessage(window, 0x50, 0, otherLayout);
            _line.Clear();
            _lineLayout = otherLayout;
        }
        else if (TypoFix && !_dict.IsKnown(persian, typed) && !(persian && _dict.IsKnown(true, CleanPersian(typed)))
                 && _dict.Correction(persian, typed) is string correction)
            after = correction;
        else if (PersianCleanup && persian)
        {
            if (prev is not null && (prev is "می" or "نمی" || typed is "ها" or "های" or "تر" or "ترین"))
                before = prev + " " + typed;
            after = CleanPersian(before);
        }
        if (after == before) return false;
        _prev = after;
        Type(before.Length, after);
        Last = (before, after, layout);
        _ui.BeginInvoke(new Action(() => Replaced?.Invoke(before, after)));
        return true;
    }

    /// <summary>
    /// The words to keep, one per candidate: a word flips when its typed reading is unknown and the other is known;
    /// when neither is known, when the language model scores the other reading clearly higher. Undecided words
    /// follow the run's majority.
    /// </summary>
    /// <param name="persian">The typed readings are in Persian script.</param>
    public (List<string> Words, int Flipped) Plan(IReadOnlyList<(string Typed, string Flipped)> candidates, bool persian)
    {
        var flip = new bool?[candidates.Count];
        for (int i = 0; i < candidates.Count; i++)
        {
            var (typed, flipped) = candidates[i];
            bool typedKnown = _dict.IsKnown(persian, typed), flippedKnown = _dict.IsKnown(!persian, flipped);
            if (typedKnown != flippedKnown) flip[i] = flippedKnown;
            else if (!typedKnown && _dict.Score(!persian, flipped) - _dict.Score(persian, typed) is var gain && Math.Abs(gain) > Margin)
                flip[i] = gain > 0;
        }
        bool majority = flip.Count(f => f == true) > flip.Count(f => f == false);
        var words = new List<string>();
        for (int i = 0; i < candidates.Count; i++)
        {
            var (typed, flipped) = candidates[i];
            words.Add(!(flip[i] ?? majority) ? typed : !persian && PersianCleanup ? CleanPersian(flipped) : flipped);
        }
        return (words, flip.Count(f => f ?? majority));
    }

    /// <summary>Arabic ي/ى/ك become ی/ک; a half-space joins «می»/«نمی» to a known stem, and a known word to «ها»/«تر»/«ترین».</summary>
    public string CleanPersian(string text)
    {
        text = text.Replace('ي', 'ی').Replace('ى', 'ی').Replace('ك', 'ک');
        text = Regex.Replace(text, @"(?<![\p{L}\u200C])(ن?می)( ?)(\p{L}+)", m => Join(m, m.Groups[3].Value));
        return Regex.Replace(text, @"(\p{L}+)( ?)(های|ها|ترین|تر)(?![\p{L}\u200C])", m => Join(m, m.Groups[1].Value));

        // joined when the word part is known, and, where nothing stood between, the two together are not a word
        string Join(Match m, string word) =>
            _dict.IsKnown(true, word) && (m.Groups[2].Length > 0 || !_dict.IsKnown(true, m.Groups[1].Value + m.Groups[3].Value))
                ? m.Groups[1].Value + "\u200C" + m.Groups[3].Value : m.Value;
    }

    /// <summary>Types the text as Unicode keystrokes.</summary>
    public void TypeText(string text) => Send(text.SelectMany(c => Key(0, c, KEYEVENTF_UNICODE)));

    /// <summary>Puts back the text as it was before the latest fix, in the layout it was typed in.</summary>
    public async Task UndoLastAsync()
    {
        if (Last is not { } last) return;
        Last = null;
        EndLine();
        for (int i = 0; i < 50 && Control.ModifierKeys != Keys.None; i++) await Task.Delay(20);
        Type(last.After.Length + 1, last.Before);
        var window = Native.GetForegroundWindow();
        if (last.Layout != 0 && Native.GetKeyboardLayout(Native.GetWindowThreadProcessId(window, out _)) != last.Layout)
            Native.PostMessage(window, 0x50, 0, last.Layout);
    }

    /// <summary>Erases <paramref name="erase"/> characters before the caret and types the text and a Space.</summary>
    void Type(int erase, string text) =>
        Send(Enumerable.Range(0, erase).SelectMany(_ => Key(0x08, '\0', 0)).Concat((text + " ").SelectMany(c => Key(0, c, KEYEVENTF_UNICODE))));

    static IEnumerable<Native.INPUT> Key(ushort vk, char scan, uint flags) => new[] { false, true }.Select(up => new Native.INPUT
    {
        type = 1,
        u = new Native.InputUnion { ki = new Native.KEYBDINPUT { wVk = vk, wScan = scan, dwFlags = up ? flags | KEYEVENTF_KEYUP : flags } },
    });

    static void Send(IEnumerable<Native.INPUT> keys)
    {
        var inputs = keys.ToArray();
        Native.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Native.INPUT>());
    }

    void Raise(Action? handler)
    {
        if (handler is not null) _ui.BeginInvoke(handler);
    }

    public void Dispose() => Native.UnhookWindowsHookEx(_hook);
}
