/*
 * The small "?" button that every page places beside its tools; a click shows the page's
 * description under the page's name.
 */
using System.Drawing;
using System.Windows.Forms;

internal static class FeatureHelp
{
    public static Button Button(string name, string description)
    {
        Button button = new Button { Text = "?", Size = new Size(30, 30), Font = new Font("Segoe UI", 9F, FontStyle.Bold), Margin = new Padding(6, 4, 3, 3), AccessibleName = "说明：" + name };
        button.Click += (_1, _2) => MessageBox.Show(button.FindForm(), description, name, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return button;
    }
}
