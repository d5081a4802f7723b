using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace TypeNegar;

/// <summary>Known Persian and English words, and each language's letter-trigram model.</summary>
sealed class Dictionaries
{
    readonly Lang _fa = new("fa"), _en = new("en");
    readonly Lazy<Task> _models;

    public static string DataDir => Directory.CreateDirectory(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TypeNegar")).FullName;

    /// <summary>Learned words waiting for the word bank, one <c>lang\ttext</c> a line.</summary>
    public static string PendingUploadFile => Path.Combine(DataDir, "pending-upload.txt");
    static string LearnedFile => Path.Combine(DataDir, "learned.txt");
    static string BankFile => Path.Combine(DataDir, "bank.txt");

    public bool HasPersianChecker => _fa.Checker != null;

    public Dictionaries()
    {
        _fa.Checker = CreateChecker();
        foreach (var lang in new[] { _fa, _en })
        {
            lang.Words.UnionWith(Lines(Path.Combine(AppContext.BaseDirectory, $"words-{lang.Code}.txt")).Select(lang.Clean));
            lang.Words.UnionWith(Entries(LearnedFile, lang));
            lang.Bank.UnionWith(Entries(BankFile, lang));
            lang.Words.Remove("");
            lang.Alphabet = new string(lang.All().SelectMany(w => w).Distinct().ToArray());
        }
        _models = new(() => Task.WhenAll(_fa.Build(), _en.Build()));
    }

    /// <summary>Starts building both letter models in the background.</summary>
    public void PreloadLanguageModels() => _ = _models.Value;

    /// <summary>Whether the word, less non-letters at its ends, is known; no letters counts as known.</summary>
    public bool IsKnown(bool persian, string word) => Of(persian).Known(Of(persian).Clean(word));

    /// <summary>Mean log-probability of the word's letter trigrams; higher is more likely.</summary>
    public double Score(bool persian, string word)
    {
        _models.Value.Wait();
        var lang = Of(persian);
        return Trigrams(lang.Clean(word))
            .Average(g => Math.Log((lang.Count(g) + 1.0) / (lang.Count(g.Substring(0, 2)) + lang.Alphabet.Length + 1)));
    }

    /// <summary>The only known word one edit away from an unknown word, or null.</summary>
    public string? Correction(bool persian, string word)
    {
        var lang = Of(persian);
        var w = lang.Clean(word);
        if (w.Length < 3 || lang.Known(w)) return null;
        var found = Edits(w, lang.Alphabet).Where(lang.Known).Distinct().Take(2).ToList();
        if (found.Count != 1) return null;
        var fix = found[0];
        if (char.IsUpper(word.First(char.IsLetter))) fix = char.ToUpperInvariant(fix[0]) + fix.Substring(1);
        return Regex.Replace(word, @"\p{L}(.*\p{L})?", _ => fix);
    }

    /// <summary>Learns a word at once and queues it for the word bank.</summary>
    public void AddUserWord(bool persian, string word)
    {
        var lang = Of(persian);
        var w = lang.Clean(word);
        if (w.Length == 0 || !lang.Words.Add(w)) return;
        var line = lang.Code + "\t" + w + Environment.NewLine;
        try { File.AppendAllText(LearnedFile, line); File.AppendAllText(PendingUploadFile, line); }
        catch { } // still known for this run
    }

    /// <summary>Applies the word bank's added and deleted words and saves the bank.</summary>
    public void ApplyBankChanges(List<(string Lang, string Text, bool Deleted)> changes)
    {
        foreach (var (code, text, deleted) in changes.Where(c => c.Lang is "fa" or "en"))
        {
            var lang = Of(code == "fa");
            var w = lang.Clean(text);
            if (deleted) lang.Bank.Remove(w);
            else if (w.Length > 0) lang.Bank.Add(w);
        }
        try { File.WriteAllLines(BankFile, new[] { _fa, _en }.SelectMany(l => l.Bank.Select(w => l.Code + "\t" + w))); }
        catch { }
    }

    Lang Of(bool persian) => persian ? _fa : _en;

    static string[] Lines(string file)
    {
        try { return File.Exists(file) ? File.ReadAllLines(file) : []; }
        catch { return []; }
    }

    static IEnumerable<string> Entries(string file, Lang lang) =>
        Lines(file).Where(l => l.StartsWith(lang.Code + "\t")).Select(l => lang.Clean(l.Substring(3)));

    static IEnumerable<string> Edits(string w, string alphabet)
    {
        for (var i = 0; i <= w.Length; i++)
        {
            var (a, b) = (w.Substring(0, i), w.Substring(i));
            if (b.Length > 0) yield return a + b.Substring(1);
            if (b.Length > 1) yield return a + b[1] + b[0] + b.Substring(2);
            foreach (var c in alphabet)
            {
                yield return a + c + b;
                if (b.Length > 0 && c != b[0]) yield return a + c + b.Substring(1);
            }
        }
    }

    /// <summary>Letter trigrams of the word with start/end markers.</summary>
    static IEnumerable<string> Trigrams(string w)
    {
        var s = "\u0001\u0001" + w + "\u0002";
        for (var i = 2; i < s.Length; i++) yield return s.Substring(i - 2, 3);
    }

    static ISpellChecker? CreateChecker()
    {
        try
        {
            var type = Type.GetTypeFromCLSID(new Guid("7AB36653-1796-484B-BDFA-E74F1DB7C1DC"));
            if (type == null || Activator.CreateInstance(type) is not ISpellCheckerFactory factory) return null;
            return factory.IsSupported("fa-IR") != 0 ? factory.CreateSpellChecker("fa-IR") : null;
        }
        catch { return null; }
    }

    sealed class Lang(string code)
    {
        public readonly string Code = code;
        public readonly HashSet<string> Words = [], Bank = [];
        public ISpellChecker? Checker;
        public string Alphabet = "";
        public readonly Dictionary<string, int> Model = [];

        public List<string> All() => Words.Union(Bank).ToList();

        /// <summary>Counts trigrams and their contexts in a snapshot of the words.</summary>
        public Task Build()
        {
            var words = All();
            return Task.Run(() =>
            {
                foreach (var g in words.SelectMany(Trigrams).SelectMany(t => new[] { t, t.Substring(0, 2) }))
                    Model[g] = Count(g) + 1;
            });
        }

        public int Count(string gram) => Model.TryGetValue(gram, out var n) ? n : 0;

        public bool Known(string w)
        {
            if (w.Length == 0 || Words.Contains(w) || Bank.Contains(w)) return true;
            try { return Checker != null && (Checker.Check(w).Next(out var error) != 0 || error == null); }
            catch { return false; }
        }

        /// <summary>Trims non-letters at the ends; unifies ي/ى/ك or lower-cases.</summary>
        public string Clean(string word)
        {
            var w = Regex.Replace(word, @"^\P{L}+|\P{L}+$", "");
            return Code == "fa"
                ? w.Replace('\u064A', '\u06CC').Replace('\u0649', '\u06CC').Replace('\u0643', '\u06A9')
                : w.ToLowerInvariant();
        }
    }

    [ComImport, Guid("8E018A9D-2415-4677-BF08-794EA61F94BB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface ISpellCheckerFactory
    {
        void GetSupportedLanguages(); // slot
        int IsSupported([MarshalAs(UnmanagedType.LPWStr)] string tag);
        ISpellChecker CreateSpellChecker([MarshalAs(UnmanagedType.LPWStr)] string tag);
    }

    [ComImport, Guid("B6FD0B71-E2BC-4653-8D05-F197E412770B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface ISpellChecker
    {
        void GetLanguageTag(); // slot
        IEnumSpellingError Check([MarshalAs(UnmanagedType.LPWStr)] string text);
    }

    [ComImport, Guid("803E3BD4-2828-4410-8290-418D1D73C762"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IEnumSpellingError
    {
        [PreserveSig]
        int Next([MarshalAs(UnmanagedType.IUnknown)] out object? error);
    }
}
