using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The window's palette and font. Sizes are given in pixels at 96 DPI; ApplyDpi scales a finished
/// form to the screen.
/// </summary>
internal static class NativeStyle
{
    public static readonly Color Background = SoftVisual.Background;
    public static readonly Color Side = Color.FromArgb(231, 237, 248);
    public static readonly Color Muted = Color.FromArgb(92, 108, 134);
    public static readonly Color Ink = Color.FromArgb(23, 36, 59);
    public static readonly Color Blue = Color.FromArgb(23, 96, 215);

    public static Font Font(float size)
    {
        return new Font("Microsoft YaHei UI", size, GraphicsUnit.Pixel);
    }

    /// <summary>
    /// Scales the bounds and fonts of a form laid out at 96 DPI. At 96 DPI it is left as it is.
    /// </summary>
    public static void ApplyDpi(Form form)
    {
        float factor;
        using (var graphics = form.CreateGraphics()) { factor = graphics.DpiX / 96F; }
        if (factor == 1F)
        {
            return;
        }
        form.Scale(new SizeF(factor, factor));
        ScaleFonts(form, factor);
    }

    /// <summary>
    /// Children are scaled before their parent: a child that inherits its parent's font would
    /// otherwise read the already scaled font and be scaled twice.
    /// </summary>
    static void ScaleFonts(Control control, float factor)
    {
        foreach (Control child in control.Controls)
        {
            ScaleFonts(child, factor);
        }
        control.Font = new Font(control.Font.FontFamily, control.Font.Size * factor, control.Font.Style, control.Font.Unit);
    }
}
