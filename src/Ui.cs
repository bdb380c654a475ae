/*
 * Window parts shared by MainForm, PostForm and ConfirmDialog: the colours, the top header, flat
 * buttons, section headings, the step list and the combo box entries.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

static class Ui
{
    public static readonly Color Accent = Color.FromArgb(0, 103, 192);
    public static readonly Color Soft = Color.FromArgb(245, 247, 250);
    public static readonly Color Bad = Color.FromArgb(196, 43, 28);
    public static readonly Color Ok = Color.FromArgb(16, 124, 16);
    public static readonly Color Warn = Color.FromArgb(202, 80, 16);
    public static readonly Color Sub = Color.FromArgb(110, 110, 110);
    public static readonly Color Text = Color.FromArgb(32, 32, 32);
    public static readonly Color Line = Color.FromArgb(218, 222, 228);

    /// <summary>
    /// Adds the 70-pixel top panel with the title and subtitle across the whole form and returns it.
    /// </summary>
    public static Panel Header(Form form, string title, string subtitle)
    {
        Panel top = new Panel { Location = new Point(0, 0), Size = new Size(form.ClientSize.Width, 70), BackColor = Accent };
        top.Controls.Add(new Label { Text = title, Font = new Font("Malgun Gothic", 17f, FontStyle.Bold), ForeColor = Color.White,
            Location = new Point(18, 6), AutoSize = true });
        top.Controls.Add(new Label { Text = subtitle, Font = new Font("Malgun Gothic", 9f), ForeColor = Color.White,
            Location = new Point(21, 44), AutoSize = true });
        form.Controls.Add(top);
        return top;
    }

    // 평평한 버튼. primary 면 강조색으로 채움
    public static Button Btn(string text, bool primary)
    {
        Button b = new Button { Text = text, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
            BackColor = primary ? Accent : Color.White, ForeColor = primary ? Color.White : Text };
        b.FlatAppearance.BorderColor = primary ? Accent : Line;
        if (primary) b.Font = new Font("Malgun Gothic", 10f, FontStyle.Bold);
        return b;
    }

    public static void Section(Control parent, string title, int x, int y)
    {
        parent.Controls.Add(new Label { Text = title, Location = new Point(x, y), AutoSize = true, ForeColor = Accent,
            BackColor = Color.Transparent, Font = new Font("Malgun Gothic", 10f, FontStyle.Bold) });
    }
}

/// <summary>
/// One row a step, each painted with its state: 0 waiting, 1 running, 2 done, 3 failed or skipped.
/// </summary>
class StepList : Control
{
    readonly string[] names;
    public int[] State;

    public StepList(string[] names)
    {
        this.names = names;
        State = new int[names.Length];
        DoubleBuffered = true;
    }

    public void Set(int i, int v) { State[i] = v; Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        int h = Math.Max(20, Height / Math.Max(1, names.Length));
        string[] marks = { "○", "▶", "✔", "✖" };
        Color[] colours = { Ui.Sub, Ui.Accent, Ui.Ok, Ui.Bad };
        for (int i = 0; i < names.Length; i++)
        {
            int s = State[i];
            using (Brush b = new SolidBrush(colours[s]))
            using (Font f = new Font(Font, s == 1 ? FontStyle.Bold : FontStyle.Regular))
            {
                e.Graphics.DrawString(marks[s], Font, b, 4, i * h + 5);
                e.Graphics.DrawString(names[i], f, s == 0 ? Brushes.Gray : b, 28, i * h + 5);
            }
        }
    }
}

/// <summary>
/// A combo box entry: Id is the value the job takes, Text what the list shows.
/// </summary>
class Pick
{
    public string Id;
    public string Text;
    public override string ToString() { return Text; }
}
