// Starts a stand-in: `mono stubs.exe server [data folder, stubs/data]` (the guard server, at BRADEZO_SERVER or
// http://127.0.0.1:8787) or `mono stubs.exe discord [data folder, stubs/data]` (the Discord client).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;

namespace Stubs
{
    static class Program
    {
        static void Main(string[] args)
        {
            var dir = args.Length > 1 ? args[1] : Path.Combine("stubs", "data");
            if (args.Length > 0 && args[0] == "discord")
            {
                var settings = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(dir, "settings.json")));
                new DiscordClient((Dictionary<string, object>)settings["user"]).Start();
                Console.WriteLine("discord stand-in on discord-ipc-0");
            }
            else new GuardServer(dir, Environment.GetEnvironmentVariable("BRADEZO_SERVER") ?? "http://127.0.0.1:8787").Start();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
