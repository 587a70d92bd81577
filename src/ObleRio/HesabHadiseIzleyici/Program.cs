/*
 * STA entry point that passes Ky.Run a factory creating MainForm.
 */
using System;
using System.Windows.Forms;

namespace ObleRio.HesabHadiseIzleyici
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Ky.Run(() => new MainForm());
        }
    }
}
