/*
 * Draws a rounded pill-shaped button entirely by hand, styled by its primary flag and by its
 * hover, pressed, enabled and focus state. The mouse and enabled-change overrides set two flags
 * and call Invalidate, so OnPaint rebuilds the whole picture from those flags on every repaint.
 * Shadow and rounded outlines come from SoftVisual helpers.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal class ActionButton : Button {
    private readonly bool primary;
    private bool hover;
    private bool pressed;
    public ActionButton(bool primary) {
        this.primary = primary;
        // UserPaint with double buffering lets OnPaint own every pixel without flicker, and the
        // flat zero-width border keeps the stock frame from showing.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        BackColor = SoftVisual.Background;
        Font = new Font("Microsoft YaHei UI", 12f, FontStyle.Regular);
    }
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears pressed, so a press released outside the control does not stay drawn as
    /// pressed.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { hover = false; pressed = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { pressed = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        // A 17-pixel inset on every side leaves room for the shadow; a 200x80 button gives a
        // 166x46 pill, whose radius of 23 rounds the ends fully.
        RectangleF r = new RectangleF(17, 17, Width - 34, Height - 34);
        SoftVisual.Shadow(g, r, r.Height / 2f);
        Color top = primary ? Color.FromArgb(105, 132, 250) : Color.FromArgb(232, 241, 251);
        // Both ends start equal, so the fill is flat until hover lightens the top or a press swaps
        // the two ends.
        Color bottom = primary ? Color.FromArgb(105, 132, 250) : Color.FromArgb(232, 241, 251);
        if (hover && Enabled) { top = ControlPaint.Light(top, 0.08f); }
        if (pressed && Enabled) { Color x = top; top = bottom; bottom = x; }
        if (!Enabled) { top = Color.FromArgb(216, 225, 240); bottom = Color.FromArgb(203, 215, 233); }
        using (GraphicsPath path = SoftVisual.Round(r, r.Height / 2f))
        using (LinearGradientBrush br = new LinearGradientBrush(r, top, bottom, 45f))
        using (Pen gloss = new Pen(primary ? Color.FromArgb(163, 183, 255) : Color.FromArgb(248, 252, 255), 1.5f)) {
            g.FillPath(br, path);
            g.DrawPath(gloss, path);
        }
        Color text = !Enabled ? Color.FromArgb(110, 124, 146) : (primary ? Color.White : Color.FromArgb(65, 82, 108));
        TextRenderer.DrawText(g, Text, Font, Rectangle.Round(r), text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        if (Focused && ShowFocusCues) {
            // The dotted focus ring sits 5 pixels inside the pill, using the same half-height
            // rounding.
            using (GraphicsPath fp = SoftVisual.Round(new RectangleF(22, 22, Width - 44, Height - 44), (Height - 44) / 2f))
            using (Pen focus = new Pen(Color.FromArgb(63, 84, 151), 1f)) {
                focus.DashStyle = DashStyle.Dot;
                g.DrawPath(focus, fp);
            }
        }
    }
}
