/*
 * Checks ActionButton's colours by rendering a 120×60 subclass to a bitmap and reading its centre
 * pixel. One case uses a primary button; the other disables the button and raises a mouse enter.
 */
using System;
using System.Drawing;
using Xunit;

public class ActionButtonTests
{
    class Probe : ActionButton
    {
        public Probe(bool primary) : base(primary) { Size = new Size(120, 60); }
        /// <summary>
        /// OnMouseEnter is protected, so the subclass exposes it to put the button into its hover
        /// state without a real mouse.
        /// </summary>
        public void Hover() { OnMouseEnter(EventArgs.Empty); }
        public Color Centre()
        {
            using (var bitmap = new Bitmap(Width, Height))
            {
                DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height));
                // With the fixed 120×60 size, the centre pixel is (60, 30).
                return bitmap.GetPixel(Width / 2, Height / 2);
            }
        }
    }

    [Fact]
    public void PrimaryFillsItsPillWithThePrimaryColour()
    {
        using (var button = new Probe(true))
        {
            Assert.Equal(Color.FromArgb(105, 132, 250).ToArgb(), button.Centre().ToArgb());
        }
    }

    [Fact]
    public void DisabledDrawsTheDisabledColoursEvenWhileHovered()
    {
        using (var button = new Probe(true) { Enabled = false })
        {
            button.Hover();
            var centre = button.Centre();
            // The disabled gradient runs from (216, 225, 240) to (203, 215, 233).
            Assert.InRange(centre.R, 203, 216);
            Assert.InRange(centre.G, 215, 225);
            Assert.InRange(centre.B, 233, 240);
        }
    }
}
