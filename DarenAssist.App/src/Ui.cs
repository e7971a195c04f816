/*
 * Shared styling for the Windows Forms UI: a fixed palette and font, plus helpers that size and
 * colour labels, headers, buttons, grids and forms. Every size goes through Px, which scales
 * 96-DPI logical pixels by the system DPI read once at start, so sizes don't follow later DPI
 * changes.
 */
namespace DarenAssist.App;

/// <summary>The program's one look: colours, sizes and the styling of common controls.</summary>
internal static class Ui
{
    private const string FontName = "Microsoft YaHei UI";
    internal static readonly Color Ink = Color.FromArgb(0x1F, 0x29, 0x33);
    internal static readonly Color Muted = Color.FromArgb(0x6B, 0x75, 0x80);
    internal static readonly Color Surface = Color.White;
    internal static readonly Color Canvas = Color.FromArgb(0xF3, 0xF6, 0xF4);
    internal static readonly Color Accent = Color.FromArgb(0x27, 0x66, 0x42);

    internal static string TitleWithVersion => $"小红书达人BD助手 v{MainForm.AccountClientVersion}";

    /// <summary>96-DPI logical pixels to device pixels, rounding half up.</summary>
    internal static int Px(int value) => (value * Compat.SystemDpi + 48) / 96;

    /// <summary>
    /// MaximumSize with height 0 caps only the width, so a long hint wraps at 720 logical pixels
    /// and grows downward.
    /// </summary>
    internal static Label Hint(string text) => new() { Text = text, AutoSize = true, ForeColor = Muted, MaximumSize = new Size(Px(720), 0) };

    internal static Label SectionLabel(string text) => new() { Text = text, AutoSize = true, ForeColor = Ink, Font = new Font(FontName, 11, FontStyle.Bold), Margin = new Padding(0, Px(8), 0, Px(4)) };

    internal static Control PageHeader(string title, string subtitle)
    {
        var header = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, 0, 0, Px(8)) };
        header.Controls.Add(new Label { Text = title, AutoSize = true, ForeColor = Ink, Font = new Font(FontName, 16, FontStyle.Bold) });
        header.Controls.Add(Hint(subtitle));
        return header;
    }

    /// <summary>
    /// A primary button is filled with the colour and has white text. Otherwise it is white with
    /// coloured text, and both kinds use the colour for the border. UseVisualStyleBackColor must be
    /// false or BackColor would not show.
    /// </summary>
    internal static void StyleButton(Button button, bool primary = false, Color? accent = null)
    {
        var color = accent ?? Accent;
        button.AutoSize = true;
        // AutoSize lets the button grow with its text but never below this size. At 144 DPI,
        // Px(88) = (12672 + 48) / 96 = 132 and Px(34) = 51.
        button.MinimumSize = new Size(Px(88), Px(34));
        button.Padding = new Padding(Px(8), 0, Px(8), 0);
        button.FlatStyle = FlatStyle.Flat;
        button.UseVisualStyleBackColor = false;
        button.Cursor = Cursors.Hand;
        button.BackColor = primary ? color : Surface;
        button.ForeColor = primary ? Color.White : color;
        button.FlatAppearance.BorderColor = color;
    }

    internal static void StyleGrid(DataGridView grid)
    {
        grid.BackgroundColor = Surface;
        grid.BorderStyle = BorderStyle.None;
        grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        grid.GridColor = Color.FromArgb(231, 237, 233);
        // The header colours below take effect only with header visual styles off.
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersDefaultCellStyle.BackColor = Canvas;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Ink;
        grid.ColumnHeadersHeight = Px(38);
        grid.RowTemplate.Height = Px(32);
        grid.DefaultCellStyle.ForeColor = Ink;
        grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(0xDC, 0xEC, 0xE2);
        grid.DefaultCellStyle.SelectionForeColor = Ink;
    }

    /// <summary>Fonts, colours, the icon and a size of width × height logical pixels, kept inside the screen.</summary>
    internal static void StyleForm(Form form, int width, int height)
    {
        var workArea = Screen.FromPoint(Cursor.Position).WorkingArea;
        form.Font = new Font(FontName, 10);
        form.BackColor = Surface;
        form.ForeColor = Ink;
        form.StartPosition = FormStartPosition.CenterParent;
        // Each side stays 24 logical pixels under the work area of the screen under the pointer.
        // At 96 DPI, a 1200-wide request on a 1024-wide area becomes 1000.
        form.Size = new Size(Math.Min(Px(width), workArea.Width - Px(24)), Math.Min(Px(height), workArea.Height - Px(24)));
        // Qualified because AppBranding lives in another namespace.
        WeChatAdd.Shared.AppBranding.Apply(form);
    }
}
