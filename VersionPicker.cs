using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The Photoshop version list: a drop-down list without typing that draws each target's
/// ChoiceLabel, so a running Photoshop is marked.
/// </summary>
public class VersionPicker : ComboBox
{
    public VersionPicker()
    {
        DropDownStyle = ComboBoxStyle.DropDownList;
        DrawMode = DrawMode.OwnerDrawFixed;
        // 40 px items with the combo box's frame give the 46 px tall list.
        ItemHeight = 40;
        FlatStyle = FlatStyle.Flat;
        BackColor = Color.White;
        ForeColor = NativeStyle.Ink;
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        e.DrawBackground();
        if (e.Index >= 0)
        {
            var target = Items[e.Index] as PhotoshopTarget;
            var text = target == null ? GetItemText(Items[e.Index]) : target.ChoiceLabel;
            var color = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0 ? SystemColors.HighlightText : ForeColor;
            var bounds = new Rectangle(e.Bounds.X + 8, e.Bounds.Y, e.Bounds.Width - 8, e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, text, Font, bounds, color, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
        e.DrawFocusRectangle();
    }
}
