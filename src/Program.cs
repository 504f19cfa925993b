/*
 * Starts the launcher as a single instance across all sessions by holding a named global mutex. It
 * then clears leftover update files and runs the main window.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace BradeZo
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            bool owned;
            using (var mutex = new Mutex(true, @"Global\BradeZo.Launcher", out owned))
            {
                // Tras una actualización el mutex puede tardar unos instantes en
                // liberarse (el padre se cierra mientras el hijo arranca).
                if (!owned && Array.IndexOf(args, "--updated") >= 0)
                    try { owned = mutex.WaitOne(10000); }
                    catch (AbandonedMutexException) { owned = true; }

                if (!owned)
                {
                    MessageBox.Show("AJ Guard ya se está ejecutando (revisa la bandeja del sistema).", "AJ Guard", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Removes the .old and .new files that an earlier update may leave beside the
                // executable; errors are ignored so startup goes on.
                try { Updater.CleanupOld(Application.ExecutablePath); } catch { }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
        }
    }
}
