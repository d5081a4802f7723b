namespace TypeNegar.Tests;

/// <summary>Learned and word-bank words, the one-edit correction and the letter models.</summary>
public class DictionariesTests
{
    [Fact]
    public void LearnedWordsStayKnownAndWaitForTheBank()
    {
        var dict = new Dictionaries();
        Assert.False(dict.IsKnown(false, "zqxwv"));
        dict.AddUserWord(false, "Zqxwv,");
        dict.AddUserWord(true, "قلمكي");   // Arabic kaf and yeh
        Assert.True(dict.IsKnown(false, "zqxwv"));
        var again = new Dictionaries();
        Assert.True(again.IsKnown(false, "ZQXWV") && again.IsKnown(true, "«قلمکی»"));
        var pending = File.ReadAllLines(Dictionaries.PendingUploadFile);
        Assert.Contains("en\tzqxwv", pending);
        Assert.Contains("fa\tقلمکی", pending);
    }

    [Fact]
    public void BankChangesAddAndRemoveWords()
    {
        var dict = new Dictionaries();
        dict.ApplyBankChanges([("en", "blorpt", false), ("fa", "بانکو", false)]);
        Assert.True(dict.IsKnown(false, "blorpt") && new Dictionaries().IsKnown(true, "بانکو"));
        dict.ApplyBankChanges([("en", "blorpt", true), ("en", "hello", true)]);
        Assert.False(dict.IsKnown(false, "blorpt") || new Dictionaries().IsKnown(false, "blorpt"));
        Assert.True(new Dictionaries().IsKnown(true, "بانکو") && dict.IsKnown(false, "hello"));
    }

    [Fact]
    public void CorrectionIsTheOnlyKnownWordOneEditAway()
    {
        var dict = new Dictionaries();
        Assert.Equal("world", dict.Correction(false, "wrold"));
        Assert.Equal("The,", dict.Correction(false, "Teh,"));
        Assert.Equal("کتاب", dict.Correction(true, "کتاپ"));
        Assert.Null(dict.Correction(false, "kybord"));   // two edits
        Assert.Null(dict.Correction(false, "helo"));     // hello, help
        Assert.Null(dict.Correction(false, "world"));
        Assert.Null(dict.Correction(false, "zx"));
        // a word read on the wrong layout scores lower than the intended one
        Assert.True(dict.Score(true, "خانه") > dict.Score(false, "ohki"));
        Assert.True(dict.Score(false, "world") > dict.Score(true, "صخقمی"));
    }
}
