using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObleRio
{
    /// <summary>
    /// The company's UI kit: start-up, colours, fonts, buttons, grid look and message boxes.
    /// </summary>
    public static class Ky
    {
        public static readonly Color Dark = Color.FromArgb(33, 37, 41);
        public static readonly Color Gray = Color.FromArgb(108, 117, 125);
        public static readonly Color Red = Color.FromArgb(200, 35, 51);
        public static readonly Color Green = Color.FromArgb(25, 135, 84);
        private static readonly Color Accent = Color.FromArgb(13, 110, 253);
        public static readonly Font UiBold = new Font("Segoe UI", 9f, FontStyle.Bold);

        /// <summary>
        /// Creates the form and runs it; with the arguments "--shot file.png" it saves a picture of the window and exits.
        /// </summary>
        public static void Run(Func<KyForm> factory)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            KyForm form = factory();
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length == 3 && args[1] == "--shot") form.SaveShot(args[2]);
            Application.Run(form);
        }

        /// <summary>
        /// A flat button; a primary one is filled with the accent colour.
        /// </summary>
        public static Button Btn(string text, bool primary, EventHandler click)
        {
            var b = new Button { Text = text, AutoSize = true, Height = 30, FlatStyle = FlatStyle.Flat, BackColor = primary ? Accent : Color.White, ForeColor = primary ? Color.White : Dark, Margin = new Padding(0, 4, 8, 0) };
            b.Click += click;
            return b;
        }

        /// <summary>
        /// A read-only looking grid: white, no row headers, whole rows selected, no rows added or deleted by the user.
        /// </summary>
        public static void StyleGrid(DataGridView grid)
        {
            grid.BackgroundColor = Color.White;
            grid.BorderStyle = BorderStyle.None;
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
        }

        public static void Error(Form owner, Exception ex, string message)
        {
            MessageBox.Show(owner, message + "\n\n" + ex.Message, owner.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void Info(Form owner, string message)
        {
            MessageBox.Show(owner, message, owner.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
