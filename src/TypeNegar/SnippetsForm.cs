/*
 * Shows an editable two-column grid of snippet shortcuts and their full texts, prefilled from the
 * dictionary passed in, and builds a new dictionary from it only when the dialog closes with OK.
 * Validation runs in the FormClosing handler: rows with an empty trimmed key or empty text are
 * dropped, and any key containing a non-letter shows a warning and cancels the close so the user
 * can correct it. Callers read Result after the dialog returns.
 */
using System.Windows.Forms;

namespace TypeNegar;

/// <summary>
/// Text snippets: a shortcut that, when typed followed by Space, is replaced with the desired full text.
/// </summary>
sealed class SnippetsForm : Form
{
    readonly DataGridView _grid;
    /// <summary>
    /// Stays null unless an OK close passes validation; the dictionary passed to the constructor is
    /// not modified.
    /// </summary>
    public Dictionary<string, string> Result { get; private set; }

    public SnippetsForm(Dictionary<string, string> snippets)
    {
        Text = "متن‌های آماده";
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(640, 460);
        MinimumSize = new Size(480, 320);
        Font = new Font("Segoe UI", 10f);

        var info = new Label
        {
            Dock = DockStyle.Top,
            Height = 64,
            Padding = new Padding(10, 8, 10, 0),
            Text = "کوتاه‌نوشت را تایپ کنید و Space بزنید تا متن کامل جایش نوشته شود. " +
                   "کوتاه‌نوشت فقط حرف باشد و کلمه‌ی معمولی نباشد.\n" +
                   "در متن می‌توانید از {تاریخ}، {تاریخ_کامل} و {ساعت} استفاده کنید.",
        };

        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = true,
            AllowUserToDeleteRows = true,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            RowHeadersVisible = false,
            BackgroundColor = SystemColors.Window,
            BorderStyle = BorderStyle.None,
        };
        _grid.Columns.Add("key", "کوتاه‌نوشت");
        _grid.Columns.Add("text", "متن کامل");
        _grid.Columns[0].FillWeight = 30;
        _grid.Columns[1].FillWeight = 70;
        foreach (var kv in snippets) _grid.Rows.Add(kv.Key, kv.Value);

        var save = new Button { Text = "ذخیره", DialogResult = DialogResult.OK, Width = 100 };
        var cancel = new Button { Text = "انصراف", DialogResult = DialogResult.Cancel, Width = 100 };
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 46,
            Padding = new Padding(8),
            FlowDirection = FlowDirection.LeftToRight,
        };
        buttons.Controls.AddRange(new Control[] { save, cancel });

        AcceptButton = save;
        CancelButton = cancel;
        // The grid is added first so that, with docking applied from the back of the z-order, it
        // fills whatever space the label and button panel leave.
        Controls.Add(_grid);
        Controls.Add(info);
        Controls.Add(buttons);

        FormClosing += (_, e) =>
        {
            if (DialogResult != DialogResult.OK) return;
            var result = new Dictionary<string, string>();
            foreach (DataGridViewRow row in _grid.Rows)
            {
                var key = (row.Cells[0].Value as string)?.Trim();
                var val = row.Cells[1].Value as string;
                // This also drops the grid's trailing new row, whose cells are null; only the key
                // is trimmed, so a text made only of spaces is kept.
                if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(val)) continue;
                // Checked after trimming, so " ab " passes as "ab" but "a b" or "x1" is rejected.
                if (!key.All(char.IsLetter))
                {
                    MessageBox.Show(this, "کوتاه‌نوشت «" + key + "» فقط باید حرف داشته باشد " +
                        "(بدون فاصله، عدد یا نشانه).", Text, MessageBoxButtons.OK,
                        MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1,
                        MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
                    e.Cancel = true;
                    return;
                }
                // A repeated key overwrites the text from the earlier row.
                result[key] = val;
            }
            Result = result;
        };
    }
}
