using System;
using System.Windows.Forms;

namespace Launcher
{
    internal static class Program
    {
        // The clipboard and the form need a single-threaded apartment.
        [STAThread]
        private static void Main()
        {
            Application.Run(new UpdaterForm());
        }
    }
}
