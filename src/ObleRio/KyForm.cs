using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace ObleRio
{
    /// <summary>
    /// The kit's main window: a header with the title, the subtitle and an about button, the Body panel and a status line.
    /// </summary>
    public class KyForm : Form
    {
        private readonly Label _status = new Label { Dock = DockStyle.Bottom, Height = 26, ForeColor = Ky.Gray, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0) };

        /// <summary>
        /// The panel between the header and the status line that the subclass fills.
        /// </summary>
        protected Panel Body { get; } = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 0, 12, 0) };

        public string Status { get { return _status.Text; } set { _status.Text = value; } }

        public KyForm(string title, string subtitle, string about)
        {
            Text = title;
            Size = new Size(1100, 650);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            var header = new Panel { Dock = DockStyle.Top, Height = 62, Padding = new Padding(12, 8, 12, 14) };
            var haqqinda = Ky.Btn("Haqqında", false, (s, e) => Ky.Info(this, about));
            haqqinda.Dock = DockStyle.Right;
            header.Controls.Add(new Label { Text = subtitle, Dock = DockStyle.Top, Height = 22, ForeColor = Ky.Gray });
            header.Controls.Add(new Label { Text = title, Dock = DockStyle.Top, Height = 28, ForeColor = Ky.Dark, Font = new Font(Ky.UiBold.FontFamily, 14f, FontStyle.Bold) });
            header.Controls.Add(haqqinda);
            Controls.Add(Body);
            Controls.Add(header);
            Controls.Add(_status);
        }

        /// <summary>
        /// Called before the shown window is saved as a picture.
        /// </summary>
        protected virtual void PrepareShot() { }

        /// <summary>
        /// Once shown, lets the subclass prepare the window, saves its client area from the screen as a PNG and closes it.
        /// </summary>
        internal void SaveShot(string file)
        {
            var timer = new Timer { Interval = 500 };
            Shown += (s, e) => { PrepareShot(); timer.Start(); };
            timer.Tick += (s, e) => {
                timer.Stop();
                Rectangle r = RectangleToScreen(ClientRectangle);
                using (var bmp = new Bitmap(r.Width, r.Height))
                {
                    using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(r.Location, Point.Empty, r.Size);
                    bmp.Save(file, ImageFormat.Png);
                }
                Close();
            };
        }
    }
}
