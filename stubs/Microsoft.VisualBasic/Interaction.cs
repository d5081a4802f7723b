// Stands in for Microsoft.VisualBasic's Interaction.InputBox, which Debian's Mono lacks; copied beside TypeNegar.exe to be loaded in its place.
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.VisualBasic;

public static class Interaction
{
    public static string InputBox(string Prompt, string Title = "", string DefaultResponse = "", int XPos = -1, int YPos = -1)
    {
        using var form = new Form
        {
            Text = Title,
            RightToLeft = RightToLeft.Yes,
            RightToLeftLayout = true,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(360, 112),
        };
        if (XPos < 0 && YPos < 0) form.StartPosition = FormStartPosition.CenterScreen;
        else (form.StartPosition, form.Location) = (FormStartPosition.Manual, new Point(XPos, YPos));
        var box = new TextBox { Text = DefaultResponse, Location = new Point(12, 40), Width = 336 };
        var ok = new Button { Text = "تأیید", DialogResult = DialogResult.OK, Location = new Point(273, 76) };
        var cancel = new Button { Text = "انصراف", DialogResult = DialogResult.Cancel, Location = new Point(192, 76) };
        form.Controls.AddRange(new Control[] { new Label { Text = Prompt, TextAlign = ContentAlignment.TopRight, Location = new Point(12, 12), Width = 336 }, box, ok, cancel });
        (form.AcceptButton, form.CancelButton) = (ok, cancel);
        return form.ShowDialog() == DialogResult.OK ? box.Text : "";
    }
}
