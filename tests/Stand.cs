using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using BradeZo;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BradeZo.Tests
{
    /// <summary>The stand-in guard server at Config.ServerUrl, on its own data folder with the given rules.</summary>
    sealed class Stand : IDisposable
    {
        /// <summary>
        /// A new GUID in the name keeps runs from sharing data.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "bradezo-" + Guid.NewGuid().ToString("n"));
        public readonly GuardServer Server;
        readonly List<Process> spawned = new List<Process>();

        public Stand(params object[] signatures)
        {
            Directory.CreateDirectory(Dir);
            var json = new JavaScriptSerializer();
            var settings = json.DeserializeObject(File.ReadAllText(Path.Combine(Root, "stubs", "data", "settings.json"))) as Dictionary<string, object>;
            // A short heartbeat keeps the timed waits in the session tests within their limits.
            settings["heartbeatSec"] = 5;
            File.WriteAllText(Path.Combine(Dir, "settings.json"), json.Serialize(settings));
            File.WriteAllText(Path.Combine(Dir, "rules.json"), json.Serialize(new Dictionary<string, object> { { "signatures", signatures } }));
            // The account token is stored inside the data folder, so Dispose removes it too.
            Account.Folder = Path.Combine(Dir, "account");
            Server = new GuardServer(Dir, Config.ServerUrl);
            Server.Start();
        }

        /// <summary>
        /// The label is built from the pattern, so findings can be traced back to their rule.
        /// </summary>
        public static object Rule(string kind, string pattern, string action)
        {
            return new Dictionary<string, object> { { "kind", kind }, { "pattern", pattern }, { "action", action }, { "label", "regla " + pattern } };
        }

        /// <summary>The project's root, found upwards from the test assembly.</summary>
        public static string Root
        {
            get
            {
                var d = Path.GetDirectoryName(typeof(Stand).Assembly.Location);
                while (!Directory.Exists(Path.Combine(d, "stubs", "path"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
                return d;
            }
        }

        /// <summary>Runs a copy of sleep under the given process name.</summary>
        public Process Spawn(string name)
        {
            var exe = Path.Combine(Dir, name);
            // The copy takes the given name, so process rules match it; argument 60 keeps it alive
            // a minute.
            File.Copy("/bin/sleep", exe);
            var p = Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false });
            spawned.Add(p);
            return p;
        }

        public static bool WaitFor(Func<bool> done, int seconds)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            // The condition is polled every 200 ms, and false is returned once the deadline
            // passes.
            while (!done()) { if (DateTime.UtcNow > until) return false; Thread.Sleep(200); }
            return true;
        }

        public void Dispose()
        {
            // Failures are ignored so that one process that has already gone does not stop the
            // rest of the cleanup.
            foreach (var p in spawned) try { if (!p.HasExited) p.Kill(); } catch { }
            Server.Stop();
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
