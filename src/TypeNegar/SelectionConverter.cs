using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Windows.Forms;

namespace TypeNegar;

/// <summary>
/// Convert the selected text in whatever app the user is in (browser, editor, Office,
/// chat, ...): copy the selection via Ctrl+C, transform it, paste it back via Ctrl+V.
///
/// The text is split into tokens; runs of same-script words are converted to the other
/// layout and the keyboard watcher's planner decides which words actually change.
/// </summary>
sealed class SelectionConverter
{
    readonly KeyboardWatcher _watcher;
    Dictionary<char, char>? _faToEn, _enToFa;

    [DllImport("user32.dll")] static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vk);

    public SelectionConverter(KeyboardWatcher watcher) => _watcher = watcher;

    void EnsureMaps()
    {
        // After the first call the maps are never rebuilt, even when a layout was missing and they
        // were left empty.
        if (_faToEn != null) return;
        // The maps come from the physical keys of both installed layouts, in the plain
        // and the shift level.
        _faToEn = new();
        _enToFa = new();
        var fa = KeyboardWatcher.FindLayout(0x29);
        var en = KeyboardWatcher.FindLayout(0x09);
        // With either layout absent both maps stay empty, and ConvertText then returns its input
        // unchanged.
        if (fa == 0 || en == 0) return;
        var state = new byte[256];
        var sb = new StringBuilder(8);
        foreach (bool shift in new bool[] { false, true })
            for (uint vk = 0x30; vk <= 0xDE; vk++)
            {
                // Only digits, letters and the OEM punctuation keys are read, so function, numpad
                // and navigation keys never enter the maps.
                bool canonical = vk <= 0x39 || (vk >= 0x41 && vk <= 0x5A) || (vk >= 0xBA && vk <= 0xC0) || (vk >= 0xDB && vk <= 0xDE);
                if (!canonical) continue;
                // 0x10 is VK_SHIFT; a set high bit marks it as pressed for ToUnicodeEx.
                state[0x10] = shift ? (byte)0x80 : (byte)0;
                char? Ch(nint hkl)
                {
                    sb.Clear();
                    // Only a result of exactly one character counts; dead keys and multi-character
                    // results give null and the key is skipped.
                    return Native.ToUnicodeEx(vk, 0, state, sb, sb.Capacity, 0x4, hkl) == 1 ? sb[0] : null;
                }
                if (Ch(fa) is char f && Ch(en) is char e && f != e)
                {
                    // The first mapping wins, and the plain level is read before shift, so a
                    // character on both levels keeps its plain-level partner.
                    if (!_faToEn.ContainsKey(f)) _faToEn[f] = e;
                    if (!_enToFa.ContainsKey(e)) _enToFa[e] = f;
                }
            }
    }

    static bool IsPersianChar(char c) => c >= '\u0600' && c <= '\u06FF';

    string? Flip(string word, bool fromPersian)
    {
        var map = fromPersian ? _faToEn! : _enToFa!;
        var sb = new StringBuilder(word.Length);
        // All or nothing: one unmapped character makes the whole word null, which ends a run in
        // ConvertText.
        foreach (var c in word) { if (!map.TryGetValue(c, out var x)) return null; sb.Append(x); }
        return sb.ToString();
    }

    /// Splits a token into its outer punctuation (wrong or correct keys) and the core.
    (string Lead, string Core, string Trail) SplitPunctuation(string token, bool persian)
    {
        var map = persian ? _faToEn! : _enToFa!;
        // A non-letter whose counterpart on the other layout is a letter stays in the core, as it
        // was probably a letter typed on the wrong layout.
        bool IsEdgePunct(char e) => !char.IsLetter(e) && (!map.TryGetValue(e, out var x) || !char.IsLetter(x));
        int start = 0, end = token.Length;
        while (start < end && IsEdgePunct(token[start])) start++;
        while (end > start && IsEdgePunct(token[end - 1])) end--;
        // A token made only of punctuation gives an empty core with everything in Lead;
        // ConvertText then treats it like a separator and writes the original part back.
        return (token[..start], token[start..end], token[end..]);
    }

    string FlipPunct(string p, bool fromPersian)
    {
        var map = fromPersian ? _faToEn! : _enToFa!;
        return new string(p.Select(c =>
            "()[]{}<>".Contains(c) ? c : (map.TryGetValue(c, out var x) ? x : c)).ToArray());
    }

    /// Convert text typed under the other layout into the intended one.
    public string ConvertText(string text)
    {
        EnsureMaps();
        if (_faToEn!.Count == 0) return text;

        // Split keeps the separators (captured group) between the tokens; each token's
        // outer punctuation is kept apart from its core.
        var parts = Regex.Split(text, @"(\s+)");
        var lead = new string[parts.Length]; var tokens = new string[parts.Length];
        var trail = new string[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            // Separators (spaces/newlines) and empty tokens are kept as they are.
            if (string.IsNullOrWhiteSpace(parts[i]) || parts[i].Length == 0)
            {
                tokens[i] = parts[i]; lead[i] = trail[i] = ""; continue;
            }
            // A token with any character in U+0600–U+06FF counts as Persian, even when mixed.
            bool tokenPersian = parts[i].Any(IsPersianChar);
            (lead[i], tokens[i], trail[i]) = SplitPunctuation(parts[i], tokenPersian);
        }

        var fixedToks = (string[])tokens.Clone();
        bool changed = false;

        // Process word runs of the same script; a line break or a change of script ends a run.
        int idx = 0;
        while (idx < tokens.Length)
        {
            if (string.IsNullOrWhiteSpace(tokens[idx])) { idx++; continue; }
            bool persian = tokens[idx].Any(IsPersianChar);
            var run = new List<int>();
            int k = idx;
            while (k < tokens.Length)
            {
                if (string.IsNullOrWhiteSpace(tokens[k]))
                {
                    // Spaces inside a run are skipped, but any whitespace holding a newline ends
                    // it.
                    if (tokens[k].Contains('\n')) break;
                    k++; continue;
                }
                if (tokens[k].Any(IsPersianChar) != persian) break;
                if (Flip(tokens[k], persian) == null) break;   // foreign character
                run.Add(k); k++;
            }
            if (run.Count == 0) { idx++; continue; }

            var candidates = run.Select(t => (tokens[t], Flip(tokens[t], persian)!)).ToList();
            // Plan is expected to return one word per candidate in the same order, since
            // planned[i] is matched to run[i].
            var planned = _watcher.Plan(candidates, persian).Words;
            for (int i = 0; i < run.Count; i++)
                if (planned[i] != tokens[run[i]]) { fixedToks[run[i]] = planned[i]; changed = true; }
            // The token that ended the run is not skipped; it starts the next run.
            idx = k;
        }

        // Nothing converted by the planner: the user asked for a conversion, so flip
        // every word that has a full reading on the other layout.
        if (!changed)
        {
            for (int t = 0; t < tokens.Length; t++)
            {
                if (string.IsNullOrWhiteSpace(tokens[t])) continue;
                bool persian = tokens[t].Any(IsPersianChar);
                var flip = Flip(tokens[t], persian);
                if (flip == null) continue;
                fixedToks[t] = !persian && _watcher.PersianCleanup ? _watcher.CleanPersian(flip) : flip;
            }
        }

        // Outer punctuation from both sides (produced on the wrong layout) becomes the key the script calls for.
        var sb = new StringBuilder();
        for (int t = 0; t < tokens.Length; t++)
        {
            if (string.IsNullOrWhiteSpace(tokens[t])) { sb.Append(parts[t]); continue; }
            bool persian = tokens[t].Any(IsPersianChar) || (tokens[t].Length == 0 &&
                                                            parts[t].Any(IsPersianChar));
            // Punctuation is flipped only when the core really changed script; a changed word in
            // the same script keeps its edge characters.
            bool flipped = fixedToks[t].Length > 0 && fixedToks[t] != tokens[t] &&
                           fixedToks[t].Any(IsPersianChar) != persian;
            sb.Append(flipped ? FlipPunct(lead[t], persian) : lead[t])
              .Append(fixedToks[t])
              .Append(flipped ? FlipPunct(trail[t], persian) : trail[t]);
        }
        return sb.ToString();
    }

    /// Raised when no text was selected (nothing changed).
    public event Action? NothingSelected;
    /// Raised when the window was gone by paste time and the fixed text was left on the clipboard.
    public event Action? ResultOnClipboard;

    static bool Held(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    /// Main shortcut: copies the selection, fixes it, pastes it back and switches the layout.
    public Task ConvertSelectionAsync() => ReplaceSelectionAsync(ConvertText, true);

    /// Copies the selection, transforms it with <paramref name="transform"/>, and pastes it back
    /// (no change if nothing selected; the clipboard is always restored).
    public Task ReplaceSelectionAsync(Func<string, string> transform, bool switchLayout = false) =>
        ReplaceSelectionAsync(t => Task.FromResult(transform(t)), switchLayout);

    /// Same, with a transform that may be asynchronous. window is
    /// the window that was focused when the shortcut started: if it isn't focused at paste
    /// time, the result stays on the clipboard instead of going to whatever window came up later.
    public async Task ReplaceSelectionAsync(Func<string, Task<string>> transform,
        bool switchLayout = false, nint window = 0)
    {
        // Wait until the shortcut's keys are released, otherwise the target app receives
        // them together with Ctrl+C.
        for (int i = 0; i < 100 &&
                        (Held(0x10) || Held(0x13) || Held(0x11) || Held(0x12) || Held(0x44) || Held(0x4E) || Held(0x4C) || Held(0x52)); i++)
            await Task.Delay(20);

        // Taken before Ctrl+C, which overwrites the clipboard.
        var saved = SaveClipboard();
        bool keepResult = false;
        try
        {
            // An unchanged sequence number means nothing was copied, so old clipboard text is
            // never taken for the selection.
            var seq = GetClipboardSequenceNumber();
            SendChord(0x43);  // C
            // Some apps (browsers, Electron) copy asynchronously: wait up to ~600 ms for the clipboard.
            string? text = null;
            for (int i = 0; i < 30; i++)
            {
                await Task.Delay(20);
                if (GetClipboardSequenceNumber() != seq) { text = TryGetText(); break; }
            }
            if (string.IsNullOrEmpty(text)) { NothingSelected?.Invoke(); return; }
            var converted = await transform(text);
            if (converted == null || converted == text) return;
            // A window of 0, as passed by the other overloads, skips this check.
            if (window != 0 && Native.GetForegroundWindow() != window)
            {
                // The user switched windows meanwhile: leave the fixed
                // text on the clipboard and say so — pasting it into the new window would
                // be worse than not pasting it.
                Clipboard.SetText(converted);
                // Stops the finally block from restoring the old clipboard over the result.
                keepResult = true;
                ResultOnClipboard?.Invoke();
                return;
            }
            Clipboard.SetText(converted);
            SendChord(0x56);  // V
            // The old clipboard is restored right after; this pause gives the target app time to
            // read the pasted text first.
            await Task.Delay(300);
            // Switch to the converted text's layout so typing continues with it.
            var lastLetter = converted.LastOrDefault(char.IsLetter);
            // LastOrDefault yields '\0' when there is no letter, so no layout switch is requested.
            if (switchLayout && lastLetter != default)
            {
                var hkl = KeyboardWatcher.FindLayout(IsPersianChar(lastLetter) ? 0x29 : 0x09);
                // 0x50 is WM_INPUTLANGCHANGEREQUEST with the layout handle in lParam.
                if (hkl != 0) Native.PostMessage(Native.GetForegroundWindow(), 0x50, 0, hkl);
            }
        }
        finally { if (!keepResult) RestoreClipboard(saved); }
    }

    static void SendChord(ushort key)
    {
        Native.INPUT K(ushort vk, uint flags) => new()
        { type = 1, u = new Native.InputUnion { ki = new Native.KEYBDINPUT { wVk = vk, dwFlags = flags } } };
        // Ctrl down, key down, key up, Ctrl up; flag 2 is KEYEVENTF_KEYUP and type 1 is a keyboard
        // input.
        var inputs = new[] { K(0x11, 0), K(key, 0), K(key, 2), K(0x11, 2) };
        Native.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Native.INPUT>());
    }

    static string? TryGetText()
    {
        // Up to five tries 30 ms apart while another process has the clipboard open.
        for (int i = 0; i < 5; i++)
        {
            try { return Clipboard.ContainsText() ? Clipboard.GetText() : null; }
            catch (ExternalException) { Thread.Sleep(30); }   // another app holds the clipboard
        }
        return null;
    }

    /// Snapshot of the current clipboard so a text selection doesn't wipe what the user was clipping.
    static IDataObject? SaveClipboard()
    {
        try
        {
            IDataObject? src = Clipboard.GetDataObject();
            if (src == null) return null;
            var copy = new DataObject();
            // Only the formats actually stored are copied, not ones Windows would derive from
            // them.
            foreach (var format in src.GetFormats(false))
            {
                try   // some formats (file handles, GDI objects) can't be serialized
                {
                    object? data = src.GetData(format, false);
                    if (data != null) copy.SetData(format, false, data);
                }
                catch { }
            }
            return copy;
        }
        catch { return null; }
    }

    static void RestoreClipboard(IDataObject? saved)
    {
        try
        {
            // An empty snapshot clears the clipboard instead of leaving the converted text on it.
            if (saved != null && saved.GetFormats().Length > 0)
                Clipboard.SetDataObject(saved, true);
            else
                Clipboard.Clear();
        }
        catch { }
    }
}
