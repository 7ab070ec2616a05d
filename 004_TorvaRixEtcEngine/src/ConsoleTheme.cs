/*
 * Supplies the console's shared look: a fixed palette, outline glyphs drawn into bitmaps on a
 * 24-unit grid, and styling routines for buttons, grids and dialogs. DialogStyle runs
 * ControlsStyle over the whole control tree. ControlsStyle picks a glyph from each button's
 * caption and passes it to ButtonStyle, which renders it through Glyph in the button's text
 * colour. UtilityIcon prefers the icon associated with a utility's executable and falls back to a
 * Glyph chosen by the utility's name. Every call that needs a bitmap or font creates a new one;
 * nothing is cached.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorvaRix.EtcEngine;

internal static class ConsoleTheme
{
    /// <summary>
    /// Palette shared by every styling routine: Line serves as both grid line and button border
    /// colour, and Canvas as the dialog background, grid header fill and read-only text box fill.
    /// </summary>
    internal static readonly Color Ink = Color.FromArgb(23, 37, 60), Muted = Color.FromArgb(103, 120, 142),
        Blue = Color.FromArgb(23, 105, 210), Canvas = Color.FromArgb(244, 247, 251),
        Line = Color.FromArgb(229, 235, 243), Navy = Color.FromArgb(16, 28, 48), Accent = Color.FromArgb(24, 199, 217);

    /// <summary>
    /// Draws a named outline icon on a new transparent size-by-size bitmap that the caller owns.
    /// All coordinates are on a 24 by 24 grid and scaled, so size 32 multiplies each one by 32/24 ≈
    /// 1.33 and the default 20 by about 0.83.
    /// </summary>
    internal static Bitmap Glyph(string kind, Color color, int size = 20)
    {
        var bitmap = new Bitmap(size, size);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.ScaleTransform(size / 24f, size / 24f);
        // The pen width is scaled along with the grid, so at size 32 the 1.8-unit stroke is drawn
        // about 2.4 pixels wide.
        using var pen = new Pen(color, 1.8f)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round
        };
        // Any kind not listed here, including the "settings" kind that UtilityIcon passes, falls
        // to the default branch, which draws three slider tracks with knobs.
        switch (kind)
        {
            case "lock":
                graphics.DrawArc(pen, 7, 3, 10, 13, 180, 180);
                graphics.DrawRectangle(pen, 4, 11, 16, 10);
                graphics.DrawLine(pen, 12, 15, 12, 18);
                break;
            case "save":
                graphics.DrawRectangle(pen, 4, 3, 16, 18);
                graphics.DrawRectangle(pen, 8, 3, 8, 6);
                graphics.DrawRectangle(pen, 8, 14, 8, 7);
                break;
            case "refresh":
                graphics.DrawArc(pen, 4, 4, 16, 16, 35, 280);
                graphics.DrawLines(pen, [new Point(16, 3), new Point(20, 5), new Point(20, 1)]);
                break;
            case "server":
                // Runs twice, at y = 4 and y = 14, stacking two 6-unit-tall rack units, each with
                // a light and a slot line.
                for (var y = 4; y <= 14; y += 10)
                {
                    graphics.DrawRectangle(pen, 3, y, 18, 6);
                    graphics.DrawEllipse(pen, 6, y + 2, 2, 2);
                    graphics.DrawLine(pen, 12, y + 3, 18, y + 3);
                }

                break;
            case "folder":
                graphics.DrawLines(pen, [new Point(3, 20), new Point(3, 5), new Point(10, 5), new Point(12, 8),
                    new Point(21, 8), new Point(21, 20), new Point(3, 20)]);
                break;
            case "play":
                graphics.DrawPolygon(pen, [new Point(7, 4), new Point(20, 12), new Point(7, 20)]);
                break;
            case "audio":
                graphics.DrawLines(pen,
                [
                    new Point(4, 9), new Point(8, 9), new Point(13, 4), new Point(13, 20), new Point(8, 15),
                    new Point(4, 15), new Point(4, 9)
                ]);
                graphics.DrawArc(pen, 10, 5, 11, 14, -70, 140);
                break;
            case "web":
                graphics.DrawEllipse(pen, 3, 3, 18, 18);
                graphics.DrawEllipse(pen, 8, 3, 8, 18);
                graphics.DrawLine(pen, 3, 12, 21, 12);
                break;
            case "popup":
                graphics.DrawRectangle(pen, 3, 4, 18, 16);
                graphics.DrawLine(pen, 3, 9, 21, 9);
                graphics.DrawLine(pen, 7, 14, 17, 14);
                break;
            case "cancel":
                graphics.DrawLine(pen, 6, 6, 18, 18);
                graphics.DrawLine(pen, 18, 6, 6, 18);
                break;
            default:
                graphics.DrawLine(pen, 5, 5, 5, 19);
                graphics.DrawLine(pen, 12, 5, 12, 19);
                graphics.DrawLine(pen, 19, 5, 19, 19);
                graphics.DrawEllipse(pen, 3, 7, 4, 4);
                graphics.DrawEllipse(pen, 10, 13, 4, 4);
                graphics.DrawEllipse(pen, 17, 9, 4, 4);
                break;
        }

        return bitmap;
    }

    /// <summary>
    /// Returns a 32 by 32 bitmap for a utility. Any exception from the file check or icon
    /// extraction is swallowed, so a missing or unreadable executable only leads to the named
    /// fallback glyph.
    /// </summary>
    internal static Bitmap UtilityIcon(UtilityInfo info)
    {
        try
        {
            if (File.Exists(info.Executable))
            {
                using var icon = Icon.ExtractAssociatedIcon(info.Executable);
                // Rescales the extracted icon to 32 by 32 pixels so it matches the size of the
                // fallback glyph.
                if (icon is not null) return new Bitmap(icon.ToBitmap(), 32, 32);
            }
        }
        catch
        {
        }

        // Known utility names map to a glyph here and to a colour in the next switch; any other
        // name gets the default slider glyph in Ink. Keep both switches in step when adding a
        // name.
        var kind = info.Name switch
        {
            "AudioModeSwitcher" => "audio", "Chrome" => "web", "PopUpV2" => "popup", "PotPlayer" => "play",
            _ => "settings"
        };
        var color = info.Name switch
        {
            "AudioModeSwitcher" => Color.FromArgb(5, 150, 105), "Chrome" => Blue,
            "PopUpV2" => Color.FromArgb(124, 58, 237), "PotPlayer" => Color.FromArgb(217, 119, 6), _ => Ink
        };
        return Glyph(kind, color, 32);
    }

    /// <summary>
    /// Primary buttons get a borderless Blue fill with white text; all other buttons get a white
    /// fill with a one-pixel Line border.
    /// </summary>
    internal static void ButtonStyle(Button button, string glyph, bool primary = false)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderColor = Line;
        button.FlatAppearance.BorderSize = primary ? 0 : 1;
        button.BackColor = primary ? Blue : Color.White;
        button.ForeColor = primary ? Color.White : Ink;
        button.Padding = new Padding(8, 3, 8, 3);
        // A zero minimum width leaves the width to layout, while the 34-pixel height keeps room
        // for the 20-pixel glyph plus padding.
        button.MinimumSize = new Size(0, 34);
        button.Margin = new Padding(0, 3, 8, 3);
        // Uses the ForeColor set above so the icon matches the text. Moving this line before that
        // assignment would draw the icon in the button's previous colour.
        button.Image = Glyph(glyph, button.ForeColor);
        button.ImageAlign = ContentAlignment.MiddleLeft;
        button.TextImageRelation = TextImageRelation.ImageBeforeText;
    }

    internal static void GridStyle(DataGridView grid)
    {
        // Turning off header visual styles stops the system theme from overriding the header
        // colours set below.
        grid.EnableHeadersVisualStyles = false;
        grid.BorderStyle = BorderStyle.None;
        grid.BackgroundColor = Color.White;
        grid.GridColor = Line;
        grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        // SelectionBackColor equals BackColor so the header cells do not change colour when a
        // column is selected.
        grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Canvas, ForeColor = Muted,
            Font = new Font("맑은 고딕", 9F, FontStyle.Bold), Padding = new Padding(10, 0, 0, 0),
            SelectionBackColor = Canvas
        };
        grid.ColumnHeadersHeight = 36;
        grid.RowTemplate.Height = 42;
        grid.RowHeadersVisible = false;
        grid.DefaultCellStyle = new DataGridViewCellStyle
        {
            ForeColor = Ink, BackColor = Color.White, SelectionBackColor = Color.FromArgb(231, 240, 255),
            SelectionForeColor = Ink, Padding = new Padding(10, 0, 0, 0), Font = new Font("맑은 고딕", 10F)
        };
        grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(250, 252, 255);
    }

    /// <summary>
    /// Styles a form that is already built: its existing controls are styled first, then a 36-pixel
    /// title bar showing form.Text is docked at the top, and the form grows by the same 36 pixels
    /// so the content keeps its height. Call it after the controls and the title are set, because
    /// later controls are not styled and later title changes do not reach the bar.
    /// </summary>
    internal static void DialogStyle(Form form)
    {
        form.AutoScaleMode = AutoScaleMode.Dpi;
        form.BackColor = Canvas;
        form.Font = new Font("맑은 고딕", 9.5F);
        ControlsStyle(form);
        var head = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = Navy, Padding = new Padding(10, 0, 10, 0) };
        head.Controls.Add(new Label
        {
            Dock = DockStyle.Fill, Text = form.Text, ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true,
            Font = new Font("맑은 고딕", 10F, FontStyle.Bold)
        });
        // Docked at the bottom of the header, this 2-pixel strip draws an accent rule under the
        // title, and the label fills the space that remains.
        head.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 2, BackColor = Accent });
        // The header is added after ControlsStyle has run, so its label keeps white text instead
        // of the Muted colour ControlsStyle gives labels.
        form.Controls.Add(head);
        form.Height += 36;
        form.AutoScroll = true;
        // Once shown, the form is clamped to its screen's working area less 16 pixels. On a 1366
        // by 728 area the limit is 1350 by 712, so a 1400 by 800 form becomes 1350 by 712. The 320
        // floors keep the limit usable on tiny areas. MinimumSize is lowered first because Size
        // cannot go below it, and AutoScroll lets the clipped content scroll.
        form.Shown += (_, _) =>
        {
            var area = Screen.FromControl(form).WorkingArea;
            var limit = new Size(Math.Max(320, area.Width - 16), Math.Max(320, area.Height - 16));
            form.MinimumSize = new Size(Math.Min(form.MinimumSize.Width, limit.Width),
                Math.Min(form.MinimumSize.Height, limit.Height));
            form.Size = new Size(Math.Min(form.Width, limit.Width), Math.Min(form.Height, limit.Height));
        };
    }

    /// <summary>
    /// Walks the control tree depth-first and recurses into every child, so controls inside panels
    /// and tab pages are styled too.
    /// </summary>
    internal static void ControlsStyle(Control parent)
    {
        foreach (Control control in parent.Controls)
        {
            if (control is Button button)
            {
                // The first matching caption keyword wins in this order, so a caption holding both
                // a save keyword and a refresh keyword gets "save". Only an exact caption match
                // gives "play", and any caption that matches nothing gets "folder".
                var glyph = button.Text.Contains("저장") ? "save"
                    : button.Text.Contains("조회") || button.Text.Contains("재시도") || button.Text.Contains("새로") ? "refresh"
                    : button.Text.Contains("서버") || button.Text.Contains("ARP") ? "server" : button.Text.Contains("취소") ? "cancel" : button.Text == "실행" ? "play" : "folder";
                ButtonStyle(button, glyph);
            }

            if (control is TabPage)
            {
                control.BackColor = Color.White;
                control.Padding = new Padding(14);
            }

            if (control is Label label) label.ForeColor = Muted;
            if (control is ComboBox combo) combo.FlatStyle = FlatStyle.Flat;
            if (control is TextBox text)
            {
                text.BorderStyle = BorderStyle.FixedSingle;
                // Read-only boxes take the Canvas tint so they stand apart from editable white
                // ones.
                text.BackColor = text.ReadOnly ? Canvas : Color.White;
                text.ForeColor = Ink;
            }

            ControlsStyle(control);
        }
    }
}
