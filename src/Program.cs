/*
 * Two WinForms entry points, one running MainForm and one running UninstallForm, share identical
 * startup steps; internals are visible to EasyWin.Tests.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

[assembly: InternalsVisibleTo("EasyWin.Tests")]

namespace EasyWin
{
    // EasyWin.exe
    static class Program
    {
        /// <summary>
        /// WinForms needs a single-threaded apartment for COM features such as the clipboard and
        /// common dialogs.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // This must run before any window is created, so it comes before Application.Run.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }

    // Uninstall.exe (thư mục cài đặt, mở từ Settings > Apps)
    static class UninstallProgram
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new UninstallForm());
        }
    }
}
