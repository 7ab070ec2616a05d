// Stand-in for TextBox.PlaceholderText (.NET Core 3+ Windows Forms), which net48 lacks: a grey
// label inside the box shows the text while the box is empty; clicking it focuses the box.
using System.Drawing;
using System.Runtime.CompilerServices;

namespace System.Windows.Forms;

internal static class Net48TextBoxMembers
{
    private static readonly ConditionalWeakTable<TextBox, Label> Placeholders = new();

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var label) ? label.Text : "";
            set
            {
                if (!Placeholders.TryGetValue(box, out var label))
                {
                    label = new Label { Dock = DockStyle.Fill, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, ForeColor = SystemColors.GrayText, BackColor = SystemColors.Window, Cursor = Cursors.IBeam };
                    label.Click += (_, _) => box.Focus();
                    box.TextChanged += (_, _) => label.Visible = box.TextLength == 0 && label.Text.Length > 0;
                    box.Controls.Add(label);
                    Placeholders.Add(box, label);
                }
                label.Text = value ?? "";
                label.Visible = box.TextLength == 0 && label.Text.Length > 0;
            }
        }
    }
}
