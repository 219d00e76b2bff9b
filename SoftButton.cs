/*
 * Paints its own rounded button. OnPaint first clears the control to the parent's background, then
 * fills and outlines a path from SoftVisual.Round with radius 8, and finally centres the text over
 * that fill. When disabled, it swaps in fixed grey fill and text colours and draws the border in
 * the fill colour, which makes the border vanish.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// A flat button with rounded corners: BackColor fill, FlatAppearance.BorderColor outline and
/// ForeColor text, with muted colours when disabled.
/// </summary>
public class SoftButton : Button
{
    public SoftButton()
    {
        // UserPaint with AllPaintingInWmPaint hands all drawing to OnPaint, so the square system
        // face never shows; double buffering stops flicker on redraw.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        FlatStyle = FlatStyle.Flat;
        Cursor = Cursors.Hand;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent == null ? NativeStyle.Background : Parent.BackColor);
        var fill = Enabled ? BackColor : Color.FromArgb(226, 231, 240);
        var text = Enabled ? ForeColor : Color.FromArgb(140, 151, 170);
        var border = Enabled ? FlatAppearance.BorderColor : fill;
        // Insetting by half a pixel and shrinking by 1.5 keeps the one-pixel pen stroke inside the
        // control bounds.
        var r = new RectangleF(0.5F, 0.5F, Width - 1.5F, Height - 1.5F);
        using (var path = SoftVisual.Round(r, 8))
        using (var brush = new SolidBrush(fill))
        using (var pen = new Pen(border))
        {
            g.FillPath(brush, path);
            g.DrawPath(pen, path);
        }
        TextRenderer.DrawText(g, Text, Font, ClientRectangle, text, fill, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
