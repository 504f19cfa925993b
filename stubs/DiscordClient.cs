// Stand-in for the Discord desktop client, which this machine lacks: listens on its local RPC pipe
// (discord-ipc-0; under Mono the Unix socket /tmp/CoreFxPipe_discord-ipc-0) and answers a handshake
// with a READY dispatch carrying the user from settings.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Stubs
{
    public sealed class DiscordClient
    {
        readonly Dictionary<string, object> user;
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        volatile bool running = true;

        public DiscordClient(Dictionary<string, object> user) { this.user = user; }

        public void Start() { new Thread(Loop) { IsBackground = true }.Start(); }

        public void Stop()
        {
            running = false;
            // Wakes the pending WaitForConnection so the pipe is released.
            try { using (var c = new NamedPipeClientStream(".", "discord-ipc-0")) c.Connect(500); } catch { }
        }

        void Loop()
        {
            while (running)
                using (var pipe = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1))
                {
                    pipe.WaitForConnection();
                    if (!running) return;
                    try { Answer(pipe); } catch (Exception ex) { Console.WriteLine("discord: " + ex.Message); }
                }
        }

        void Answer(Stream pipe)
        {
            var head = Read(pipe, 8);
            int op = BitConverter.ToInt32(head, 0);
            var hello = json.DeserializeObject(Encoding.UTF8.GetString(Read(pipe, BitConverter.ToInt32(head, 4)))) as Dictionary<string, object>;
            object id;
            // Any non-empty client_id is accepted here, whereas Discord also rejects an id that is
            // not a registered application.
            if (op != 0 || hello == null || !hello.TryGetValue("client_id", out id) || Convert.ToString(id).Length == 0)
            {
                Write(pipe, 2, new Dictionary<string, object> { { "code", 4000 }, { "message", "Invalid Client ID" } });
                return;
            }
            Console.WriteLine("discord: handshake from app " + id);
            Write(pipe, 1, new Dictionary<string, object> { { "cmd", "DISPATCH" }, { "evt", "READY" }, { "data", new Dictionary<string, object> {
                { "v", 1 }, { "user", new Dictionary<string, object> { { "id", user["id"] }, { "username", user["username"] }, { "global_name", user["name"] }, { "avatar", user["avatar"] } } } } } });
        }

        void Write(Stream pipe, int op, object body)
        {
            var data = Encoding.UTF8.GetBytes(json.Serialize(body));
            pipe.Write(BitConverter.GetBytes(op), 0, 4);
            pipe.Write(BitConverter.GetBytes(data.Length), 0, 4);
            pipe.Write(data, 0, data.Length);
            pipe.Flush();
        }

        static byte[] Read(Stream s, int count)
        {
            var buf = new byte[count];
            for (int n = 0, r; n < count; n += r)
                if ((r = s.Read(buf, n, count - n)) <= 0) throw new EndOfStreamException();
            return buf;
        }
    }
}
