using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;

namespace DarenAssist.App;

/// <summary>Members that net462 and Mono's Windows Forms lack.</summary>
internal static class Compat
{
    /// <summary>The system DPI; neither net462 nor Mono reports a per-monitor one, so it never changes.</summary>
    internal static readonly int SystemDpi = ReadSystemDpi();

    private static readonly ConditionalWeakTable<TextBox, Label> Hints = new();

    private static int ReadSystemDpi()
    {
        using var graphics = Graphics.FromHwnd(IntPtr.Zero);
        return (int)Math.Round(graphics.DpiX);
    }

    extension(Control control)
    {
        public int DeviceDpi => SystemDpi;

        public EventHandler? DpiChangedAfterParent { get => null; set { } }
    }

    extension(Form form)
    {
        public EventHandler? DpiChanged { get => null; set { } }
    }

    extension(TextBox box)
    {
        /// <summary>A grey hint over the box while it is empty and unfocused.</summary>
        public string PlaceholderText
        {
            get => Hints.TryGetValue(box, out var hint) ? hint.Text : "";
            set => Hints.GetValue(box, AttachHint).Text = value;
        }
    }

    private static Label AttachHint(TextBox box)
    {
        var hint = new Label { AutoSize = true, Location = new Point(1, 1), ForeColor = SystemColors.GrayText, Cursor = Cursors.IBeam };
        void Update(object? sender, EventArgs e) => hint.Visible = box.TextLength == 0 && !box.Focused;
        hint.Click += (_, _) => box.Focus();
        box.TextChanged += Update;
        box.GotFocus += Update;
        box.LostFocus += Update;
        box.Controls.Add(hint);
        return hint;
    }

    extension(GraphicsPath path)
    {
        /// <summary>As .NET 9 draws it: each corner is an arc in a box of the given size.</summary>
        public void AddRoundedRectangle(RectangleF rect, SizeF radius)
        {
            path.StartFigure();
            path.AddArc(rect.Right - radius.Width, rect.Top, radius.Width, radius.Height, -90, 90);
            path.AddArc(rect.Right - radius.Width, rect.Bottom - radius.Height, radius.Width, radius.Height, 0, 90);
            path.AddArc(rect.Left, rect.Bottom - radius.Height, radius.Width, radius.Height, 90, 90);
            path.AddArc(rect.Left, rect.Top, radius.Width, radius.Height, 180, 90);
            path.CloseFigure();
        }
    }

    extension(Array)
    {
        public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
    }

    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }
}
