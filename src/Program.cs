/*
 * Entry point: enables visual styles and runs MainForm only when Common.GetUpdateProgramHandle
 * finds no window for the updater process; otherwise it exits without showing anything.
 */
using System;
using System.Windows.Forms;

namespace SelbeRex
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {        
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            IntPtr formHandle = Common.GetUpdateProgramHandle();

            if (formHandle == IntPtr.Zero)
                Application.Run(new MainForm());
        }
    }
}
