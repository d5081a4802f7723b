using System.Globalization;
using System.Text.RegularExpressions;

namespace TypeNegar;

/// <summary>ابزارهای متن فارسی: تاریخ شمسی، عدد به حروف و ویرایش نشانه\u200Cها.</summary>
static class PersianText
{
    static readonly PersianCalendar Cal = new();
    static readonly string[] Days = { "یکشنبه", "دوشنبه", "سه\u200Cشنبه", "چهارشنبه", "پنجشنبه", "جمعه", "شنبه" };
    static readonly string[] Months = { "فروردین", "اردیبهشت", "خرداد", "تیر", "مرداد", "شهریور", "مهر", "آبان", "آذر", "دی", "بهمن", "اسفند" };
    static readonly string[] Ones = { "", "یک", "دو", "سه", "چهار", "پنج", "شش", "هفت", "هشت", "نه", "ده", "یازده", "دوازده", "سیزده", "چهارده", "پانزده", "شانزده", "هفده", "هجده", "نوزده" };
    static readonly string[] Tens = { "", "", "بیست", "سی", "چهل", "پنجاه", "شصت", "هفتاد", "هشتاد", "نود" };
    static readonly string[] Hundreds = { "", "صد", "دویست", "سیصد", "چهارصد", "پانصد", "ششصد", "هفتصد", "هشتصد", "نهصد" };
    static readonly string[] Scales = { " میلیارد", " میلیون", " هزار", "" };
    const string D = "[0-9\u06F0-\u06F9\u0660-\u0669]";
    static readonly Regex Numbers = new($"(?<y>{D}{{4}})(?<s>[/-])(?<m>{D}{{1,2}})\\k<s>(?<d>{D}{{1,2}})(?!{D})|(?:{D}{{1,3}}(?:[,٬]{D}{{3}})+(?!{D})|{D}+)(?:[.٫]{D}+)?");
    const string Marks = ".،؛؟!:,;?";
    const string Closers = ")]}»\"'";

    /// <summary>تاریخ شمسی به شکل ۱۴۰۵/۰۹/۱۹.</summary>
    public static string JalaliShort(DateTime d) => Fa(string.Format(CultureInfo.InvariantCulture,
        "{0:0000}/{1:00}/{2:00}", Cal.GetYear(d), Cal.GetMonth(d), Cal.GetDayOfMonth(d)));

    /// <summary>جای {تاریخ}، {تاریخ_کامل} و {ساعت} را در متن آماده پر می\u200Cکند.</summary>
    public static string FillPlaceholders(string text, DateTime now)
    {
        var full = $"{Days[(int)now.DayOfWeek]} {Fa(Cal.GetDayOfMonth(now).ToString(CultureInfo.InvariantCulture))} " +
                   $"{Months[Cal.GetMonth(now) - 1]} {Fa(Cal.GetYear(now).ToString(CultureInfo.InvariantCulture))}";
        return text.Replace("{تاریخ}", JalaliShort(now)).Replace("{تاریخ_کامل}", full)
                   .Replace("{ساعت}", Fa(now.ToString("HH:mm", CultureInfo.InvariantCulture)));
    }

    /// <summary>تاریخ میلادی را شمسی و عدد را به حروف می\u200Cکند؛ بقیه\u200Cی متن دست نمی\u200Cخورد.</summary>
    public static string Convert(string text)
    {
        return Numbers.Replace(text, m =>
        {
            var g = m.Groups;
            // سال زیر ۱۷۰۰ شمسی است
            if (g["y"].Success)
                try { int y = Num(g["y"].Value); return y < 1700 ? m.Value : JalaliShort(new DateTime(y, Num(g["m"].Value), Num(g["d"].Value))); }
                catch (ArgumentOutOfRangeException) { return m.Value; }
            // عدد اعشاری و بیش از ۱۲ رقم می\u200Cماند
            var digits = Regex.Replace(Latin(m.Value), "[,٬]", "").TrimStart('0');
            return digits.Length > 12 || !digits.All(char.IsDigit) ? m.Value : Words(digits.Length == 0 ? 0 : long.Parse(digits, CultureInfo.InvariantCulture));
        });
    }

    /// <summary>پاک\u200Cسازی فارسی و سپس نشانه\u200Cگذاری و فاصله\u200Cها.</summary>
    public static string EditPersian(string text, Func<string, string> clean)
    {
        var s = Regex.Replace(clean(text), " {2,}", " ");
        s = Regex.Replace(s, $" +(?=[{Marks}])", "");
        bool fa = Regex.IsMatch(s, "[\u0621-\u064A\u0671-\u06D3]");
        return Regex.Replace(s, $"[{Marks}]", m =>
        {
            int i = m.Index;
            char p = i > 0 ? s[i - 1] : '\n', n = i + 1 < s.Length ? s[i + 1] : '\n', c = m.Value[0];
            bool inNumber = char.IsDigit(p) && char.IsDigit(n);
            // پس از کلمه\u200Cی لاتین، نشانه لاتین می\u200Cماند؛ نشانی وب و عدد اعشاری دست نمی\u200Cخورد
            if (fa && !inNumber && (p >= 128 || Closers.IndexOf(p) >= 0))
                c = c switch { ',' => '،', ';' => '؛', '?' => '؟', _ => c };
            bool space = !(char.IsWhiteSpace(n) || Marks.IndexOf(n) >= 0 || Closers.IndexOf(n) >= 0 || inNumber
                           || p < 128 && n < 128 && !char.IsWhiteSpace(p) && ".:?".IndexOf(m.Value[0]) >= 0);
            return space ? c + " " : c.ToString();
        });
    }

    static string Words(long n)
    {
        if (n == 0) return "صفر";
        var parts = new List<string>();
        long scale = 1_000_000_000;
        for (int i = 0; i < 4; i++, scale /= 1000)
        {
            int g = (int)(n / scale % 1000);
            if (g == 0) continue;
            parts.Add(i == 2 && g == 1 ? "هزار" : Under1000(g) + Scales[i]);
        }
        return string.Join(" و ", parts);
    }

    static string Under1000(int n)
    {
        var parts = new List<string>();
        if (n >= 100) parts.Add(Hundreds[n / 100]);
        if (n % 100 >= 20) parts.Add(Tens[n % 100 / 10]);
        int rest = n % 100 >= 20 ? n % 10 : n % 100;
        if (rest > 0) parts.Add(Ones[rest]);
        return string.Join(" و ", parts);
    }

    static int Num(string s) => int.Parse(Latin(s), CultureInfo.InvariantCulture);

    static string Latin(string s) => new(s.Select(c => char.IsDigit(c) ? (char)('0' + (int)char.GetNumericValue(c)) : c).ToArray());

    static string Fa(string s) => new(s.Select(c => c is >= '0' and <= '9' ? (char)('\u06F0' + c - '0') : c).ToArray());
}
