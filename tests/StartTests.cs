using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BradeZo;
using Xunit;

namespace BradeZo.Tests
{
    public class StartTests
    {
        [Fact]
        public void ProgramStartRemovesUpdateLeftoversAndRegisters()
        {
            using (var s = new Stand())
            {
                var exe = Path.Combine(s.Dir, "BradeZo.exe");
                // The assembly is copied under the executable's name, so the leftovers written
                // next to it look like update files.
                File.Copy(typeof(Guard).Assembly.Location, exe);
                File.WriteAllText(exe + ".old", "old");
                File.WriteAllText(exe + ".new", "new");
                using (var p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false }))
                    try
                    {
                        // The generous 60 seconds covers starting a separate mono process.
                        Assert.True(Stand.WaitFor(() => s.Server.Online == 1, 60), "hello from the started program");
                        // By the time hello arrives, start-up has removed both leftovers.
                        Assert.False(File.Exists(exe + ".old") || File.Exists(exe + ".new"));
                    }
                    finally { p.Kill(); }
            }
        }

        [Fact]
        public void MainFormStartsTheGuardShowsItsStateAndExitSaysBye()
        {
            using (var s = new Stand())
            {
                var form = new MainForm();
                form.Show();
                var state = form.Controls.Find("state", true).Single();
                // The button is found by its caption, beside the state label in the same parent.
                var connect = state.Parent.Controls.OfType<Button>().First(b => b.Text == "Conectar al servidor");
                // Application.DoEvents lets the form process its pending updates, since no message
                // loop runs in a test.
                Assert.True(Stand.WaitFor(() => { Application.DoEvents(); return state.Text == "Protegido"; }, 30), "Active shown");
                // The stand-in requires an account that is not linked yet.
                Assert.False(connect.Enabled);
                Assert.Equal(1, s.Server.Online);
                // The tray menu's exit stops the guard, which says bye.
                typeof(MainForm).GetMethod("Exit", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
                // The count drops right after Exit returns, so bye has already been sent.
                Assert.Equal(0, s.Server.Online);
                form.Dispose();
            }
        }
    }
}
