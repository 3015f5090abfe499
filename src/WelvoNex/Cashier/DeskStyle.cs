/*
 * The look shared by the connect dialog and the desk: the palette, flat buttons for the dark
 * header band and the light body, the tab strip, the brand mark painted in the header, and the
 * grid that shows a message while it has no rows.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WelvoNex.Cashier {
    static class DeskStyle {
        public static readonly Color Navy = Color.FromArgb(22, 41, 66), Mint = Color.FromArgb(152, 226, 205),
            Mist = Color.FromArgb(241, 245, 248), Ink = Color.FromArgb(30, 39, 52), Pale = Color.FromArgb(228, 244, 241),
            Teal = Color.FromArgb(0, 128, 118), Line = Color.FromArgb(196, 205, 215), Slate = Color.FromArgb(96, 108, 124);

        /// <summary>
        /// Header buttons are light outlines on Navy; body buttons are white with a thin border,
        /// and primary ones are filled with Teal.
        /// </summary>
        public static void Action(Button button, bool header, bool primary = false) {
            button.FlatStyle = FlatStyle.Flat;
            button.Cursor = Cursors.Hand;
            button.UseVisualStyleBackColor = false;
            button.FlatAppearance.BorderSize = primary ? 0 : 1;
            button.FlatAppearance.BorderColor = header ? Slate : Line;
            button.BackColor = primary ? Teal : header ? Navy : Color.White;
            button.ForeColor = primary || header ? Color.White : Ink;
        }

        public static void Navigation(TabControl tabs) {
            tabs.Padding = new Point(18, 6);
        }
    }

    class DeskMark : Control {
        public DeskMark() {
            Size = new Size(44, 44);
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint, true);
            BackColor = Color.Transparent;
        }

        /// <summary>
        /// A rounded teal square with a white till drawer and a mint coin above it.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = new GraphicsPath()) {
                path.AddArc(0, 0, 14, 14, 180, 90); path.AddArc(29, 0, 14, 14, 270, 90);
                path.AddArc(29, 29, 14, 14, 0, 90); path.AddArc(0, 29, 14, 14, 90, 90); path.CloseFigure();
                using (var fill = new SolidBrush(DeskStyle.Teal)) e.Graphics.FillPath(fill, path);
            }
            using (var white = new SolidBrush(Color.White)) e.Graphics.FillRectangle(white, 9, 22, 26, 12);
            using (var coin = new SolidBrush(DeskStyle.Mint)) e.Graphics.FillEllipse(coin, 16, 8, 12, 12);
            using (var slot = new Pen(DeskStyle.Teal, 2)) e.Graphics.DrawLine(slot, 14, 28, 30, 28);
        }
    }

    class DeskGrid : ListView {
        readonly Label empty = new Label { TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.White, Visible = false, UseMnemonic = false };

        public DeskGrid() {
            View = View.Details; FullRowSelect = true; HideSelection = false; MultiSelect = false;
            Dock = DockStyle.Fill; BorderStyle = BorderStyle.None;
            empty.ForeColor = DeskStyle.Slate;
            Controls.Add(empty);
        }

        /// <summary>
        /// The message covers the grid below its column headers while there are no rows.
        /// </summary>
        public void ShowEmpty(string message) {
            empty.Text = message;
            empty.SetBounds(0, 30, ClientSize.Width, ClientSize.Height - 30);
            empty.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            empty.Visible = Items.Count == 0;
        }
    }
}
