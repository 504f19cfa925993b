using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Web.Script.Serialization;

namespace BradeZo
{
    /// <summary>
    /// The player's identities found on this PC, as posted to /api/launcher/identify.
    /// </summary>
    public static class Identity
    {
        public static Dictionary<string, object> Collect(string discordAppId)
        {
            var ids = new Dictionary<string, object>();
            var discord = DiscordUserId(discordAppId);
            if (discord != null) ids["discord"] = discord;
            return ids;
        }

        /// <summary>
        /// The user id of the running Discord client: a handshake with the app id on its local RPC
        /// pipe (discord-ipc-0 … 9) is answered by a READY dispatch that carries the user. Null
        /// when no client answers.
        /// </summary>
        static string DiscordUserId(string appId)
        {
            if (string.IsNullOrEmpty(appId)) return null;
            var json = new JavaScriptSerializer();
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    using (var pipe = new NamedPipeClientStream(".", "discord-ipc-" + i, PipeDirection.InOut))
                    {
                        pipe.Connect(300);
                        // Frame: opcode and length as little-endian Int32, then the JSON. Opcode 0
                        // is the handshake.
                        var body = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object> { { "v", 1 }, { "client_id", appId } }));
                        var frame = new byte[8 + body.Length];
                        BitConverter.GetBytes(0).CopyTo(frame, 0);
                        BitConverter.GetBytes(body.Length).CopyTo(frame, 4);
                        body.CopyTo(frame, 8);
                        pipe.Write(frame, 0, frame.Length);
                        pipe.Flush();
                        var head = ReadExactly(pipe, 8);
                        var msg = json.DeserializeObject(Encoding.UTF8.GetString(ReadExactly(pipe, BitConverter.ToInt32(head, 4)))) as Dictionary<string, object>;
                        if (msg == null || !"READY".Equals(Field(msg, "evt"))) continue;
                        var id = Field(Field(Field(msg, "data") as Dictionary<string, object>, "user") as Dictionary<string, object>, "id");
                        if (id != null) return id.ToString();
                    }
                }
                catch { }
            }
            return null;
        }

        static object Field(Dictionary<string, object> d, string key)
        {
            object v; return d != null && d.TryGetValue(key, out v) ? v : null;
        }

        static byte[] ReadExactly(Stream s, int count)
        {
            var buf = new byte[count];
            for (int n = 0, r; n < count; n += r)
                if ((r = s.Read(buf, n, count - n)) <= 0) throw new EndOfStreamException();
            return buf;
        }
    }
}
