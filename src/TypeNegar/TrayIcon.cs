namespace TypeNegar;

partial class TrayContext
{
    /// <summary>آیکن سینی: تیک سفید روی مربع آبی، و خاکستری وقتی خاموش است؛ یک بار کشیده می‌شود.</summary>
    static Icon TrayIcon(bool enabled)
    {
        _onIcon ??= Draw(Color.FromArgb(0, 120, 215));
        _offIcon ??= Draw(Color.Gray);
        return enabled ? _onIcon : _offIcon;
    }

    static Icon Draw(Color back)
    {
        using var bmp = new Bitmap(16, 16);
        using (var g = Graphics.FromImage(bmp))
        using (var pen = new Pen(Color.White, 2))
        {
            g.Clear(back);
            g.DrawLines(pen, new[] { new Point(3, 8), new Point(7, 12), new Point(13, 4) });
        }
        return Icon.FromHandle(bmp.GetHicon());
    }
}
