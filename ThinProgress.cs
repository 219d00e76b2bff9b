using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The 4 px activity bar. While Running it is shown and a segment sweeps across it; otherwise it
/// is hidden.
/// </summary>
public class ThinProgress : Control
{
    readonly Timer timer = new Timer { Interval = 30 };
    int offset;

    public ThinProgress()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = NativeStyle.Side;
        timer.Tick += (s, e) => { offset = (offset + 8) % (Width + Width / 3); Invalidate(); };
    }

    public bool Running
    {
        get { return timer.Enabled; }
        set
        {
            offset = 0;
            timer.Enabled = value;
            Visible = value;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        // The segment is a third of the width and enters from the left edge.
        int segment = Width / 3;
        using (var brush = new SolidBrush(NativeStyle.Blue))
        {
            e.Graphics.FillRectangle(brush, offset - segment, 0, segment, Height);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            timer.Dispose();
        }
        base.Dispose(disposing);
    }
}
