using System;
using Xunit;

namespace TypeNegar.Tests;

public class PersianTextTests
{
    // تاریخ شمسی و متن آماده
    [Fact]
    public void JalaliDateAndPlaceholders()
    {
        var d = new DateTime(2024, 3, 20, 9, 5, 0);
        Assert.Equal("۱۴۰۳/۰۱/۰۱", PersianText.JalaliShort(d));
        Assert.Equal("چهارشنبه ۱ فروردین ۱۴۰۳ - ۱۴۰۳/۰۱/۰۱ - ۰۹:۰۵",
            PersianText.FillPlaceholders("{تاریخ_کامل} - {تاریخ} - {ساعت}", d));
    }

    // عدد به حروف، با صفر در میان رقم\u200Cها
    [Theory]
    [InlineData("1001", "هزار و یک")]
    [InlineData("20500", "بیست هزار و پانصد")]
    [InlineData("1000000", "یک میلیون")]
    [InlineData("۱۲۵۰", "هزار و دویست و پنجاه")]
    public void NumbersToWords(string number, string words) =>
        Assert.Equal(words, PersianText.Convert(number));

    [Fact]
    public void ConvertKeepsTheRestOfTheText()
    {
        Assert.Equal("جلسه\u200Cی ۱۴۰۳/۰۱/۰۱ با دو هزار نفر در 1.5 ساعت، تاریخ 2024/13/45",
            PersianText.Convert("جلسه\u200Cی 2024-03-20 با 2000 نفر در 1.5 ساعت، تاریخ 2024/13/45"));
        var plain = "متنی بدون عدد";
        Assert.Same(plain, PersianText.Convert(plain));
    }

    // نشانه\u200Cگذاری و فاصله\u200Cها
    [Fact]
    public void EditPersianFixesPunctuationAndSpaces()
    {
        Func<string, string> clean = s => s.Replace('ي', 'ی').Replace('ك', 'ک');
        Assert.Equal("علی، کجایی؟ قیمت 3.5 است.\nخوبم!",
            PersianText.EditPersian("علي ,كجايي  ?قیمت  3.5 است .\nخوبم !", clean));
        Assert.Equal("Hi, you? a.com", PersianText.EditPersian("Hi , you ? a.com", clean));
    }
}
