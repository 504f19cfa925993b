// Stand-in for the guard server (the game server's side, which is not rebuilt here): the API that
// Guard.cs and Updater.cs call, on HttpListener. Its folder holds settings.json, rules.json (the
// signatures), bans.txt (banned devices) and update/ (a package and its manifest.json); what it
// receives (findings, identities, evidence) is kept in memory, logged and written under received/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Stubs
{
    public sealed class GuardServer
    {
        sealed class Session { public string Token, Hwid, UserId, LoginCode; public bool GiveAccountToken; public readonly List<Stream> Watchers = new List<Stream>(); }

        readonly string dir, baseUrl;
        readonly HttpListener listener = new HttpListener();
        readonly ManualResetEvent stopped = new ManualResetEvent(false);
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        readonly Dictionary<string, string> accounts = new Dictionary<string, string>();   // account token -> user id
        public readonly List<Dictionary<string, object>> Findings = new List<Dictionary<string, object>>();
        public readonly List<Dictionary<string, object>> Evidence = new List<Dictionary<string, object>>();
        public readonly Dictionary<string, object> Identities = new Dictionary<string, object>();

        public GuardServer(string dir, string baseUrl)
        {
            this.dir = dir;
            this.baseUrl = baseUrl.TrimEnd('/');
            listener.Prefixes.Add(this.baseUrl + "/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(() => { while (!stopped.WaitOne(0)) { try { var c = listener.GetContext(); ThreadPool.QueueUserWorkItem(_ => Handle(c)); } catch { } } }) { IsBackground = true }.Start();
            // Keeps the watch streams alive under the launcher's 45 s read timeout.
            new Thread(() => { while (!stopped.WaitOne(20000)) Push(null, (byte)'\n'); }) { IsBackground = true }.Start();
            Log("guard server listening on " + baseUrl + ", data in " + dir);
        }

        public void Stop() { stopped.Set(); listener.Close(); }

        public int Online { get { lock (sessions) return sessions.Count; } }

        static void Log(string s) { Console.WriteLine(DateTime.Now.ToString("HH:mm:ss ") + s); }

        Dictionary<string, object> Settings() { return (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(Path.Combine(dir, "settings.json"))); }

        static string Str(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v != null ? v.ToString() : ""; }

        static string Hex(byte[] b) { return string.Concat(b.Select(x => x.ToString("x2"))); }

        static string NewToken() { var b = new byte[32]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); return Hex(b); }

        object[] Signatures(out string version)
        {
            var text = File.ReadAllText(Path.Combine(dir, "rules.json"));
            using (var sha = SHA256.Create()) version = Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Substring(0, 12);
            return (object[])((Dictionary<string, object>)json.DeserializeObject(text))["signatures"];
        }

        /// <summary>The ban reason for a device listed in bans.txt (by its hwid or its start), or null.</summary>
        string BanOf(string hwid)
        {
            var path = Path.Combine(dir, "bans.txt");
            if (!File.Exists(path) || string.IsNullOrEmpty(hwid)) return null;
            foreach (var line in File.ReadAllLines(path))
            {
                var l = line.Trim();
                if (l.Length == 0 || l.StartsWith("#")) continue;
                int sp = l.IndexOf(' ');
                var id = sp < 0 ? l : l.Substring(0, sp);
                if (hwid.StartsWith(id, StringComparison.OrdinalIgnoreCase)) return sp < 0 ? "sin motivo indicado" : l.Substring(sp + 1).Trim();
            }
            return null;
        }

        Dictionary<string, object> Auth(Session s)
        {
            var set = Settings();
            var user = (Dictionary<string, object>)set["user"];
            bool linked = s.UserId != null;
            return new Dictionary<string, object> {
                { "required", set["authRequired"] }, { "available", set["authAvailable"] },
                { "state", linked ? "ok" : "login" },
                { "message", linked ? "Cuenta vinculada." : "Inicia sesión con Discord para poder conectar." },
                { "device", s.Hwid.Substring(0, Math.Min(12, s.Hwid.Length)) },
                { "role", linked ? Str(user, "role") : "" },
                { "user", linked ? new Dictionary<string, object> { { "id", s.UserId }, { "name", Str(user, "name") }, { "username", Str(user, "username") }, { "avatar", Str(user, "avatar") } } : null }
            };
        }

        void Push(Session only, byte b)
        {
            List<Session> list;
            lock (sessions) list = only != null ? new List<Session> { only } : sessions.Values.ToList();
            foreach (var s in list)
                lock (s.Watchers)
                    foreach (var w in s.Watchers.ToList())
                        try { w.WriteByte(b); w.Flush(); } catch { s.Watchers.Remove(w); }
        }

        void Keep(string what, Dictionary<string, object> item)
        {
            var folder = Path.Combine(dir, "received");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, what + ".log"), json.Serialize(item) + "\n");
        }

        void Handle(HttpListenerContext c)
        {
            try
            {
                var path = c.Request.Url.AbsolutePath;
                if (path == "/api/launcher/watch") { Watch(c); return; }
                if (path.StartsWith("/login/")) { Login(c, path.Substring(7)); return; }
                if (path.StartsWith("/download/update/")) { Download(c, path.Substring(17)); return; }
                Dictionary<string, object> body = null;
                if (c.Request.HttpMethod == "POST")
                    using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) body = json.DeserializeObject(r.ReadToEnd()) as Dictionary<string, object>;
                var answer = Api(path, body ?? new Dictionary<string, object>());
                if (answer == null) { c.Response.StatusCode = 404; c.Response.Close(); return; }
                Send(c, "application/json", Encoding.UTF8.GetBytes(json.Serialize(answer)));
            }
            catch (Exception ex) { Log("error: " + ex.Message); try { c.Response.StatusCode = 500; c.Response.Close(); } catch { } }
        }

        static void Send(HttpListenerContext c, string type, byte[] data)
        {
            c.Response.ContentType = type;
            c.Response.ContentLength64 = data.Length;
            c.Response.OutputStream.Write(data, 0, data.Length);
            c.Response.Close();
        }

        Session SessionOf(Dictionary<string, object> body)
        {
            Session s;
            lock (sessions) return sessions.TryGetValue(Str(body, "token"), out s) ? s : null;
        }

        Dictionary<string, object> Api(string path, Dictionary<string, object> body)
        {
            string sigVersion;
            if (path == "/api/public")
                return new Dictionary<string, object> { { "status", new Dictionary<string, object> { { "fivem", Settings()["gameOnline"] }, { "online", Online } } } };
            if (path == "/api/launcher/hello") return Hello(body);
            if (path == "/api/launcher/update") return Update(Str(body, "version"));
            var s = SessionOf(body);
            if (s == null) return new Dictionary<string, object> { { "ok", false }, { "error", "session" } };
            switch (path)
            {
                case "/api/launcher/beat":
                case "/api/launcher/bye":
                    foreach (Dictionary<string, object> f in (object[])body["findings"] ?? new object[0])
                    {
                        f["device"] = s.Hwid;
                        lock (Findings) Findings.Add(f);
                        Keep("findings", f);
                        Log("finding from " + s.Hwid.Substring(0, 12) + ": " + Str(f, "kind") + " " + Str(f, "pattern") + " -> " + Str(f, "target") + " [" + Str(f, "action") + "]");
                    }
                    if (path.EndsWith("bye")) { lock (sessions) sessions.Remove(s.Token); Log("bye from " + s.Hwid.Substring(0, 12)); return new Dictionary<string, object> { { "ok", true } }; }
                    Signatures(out sigVersion);
                    var ban = BanOf(s.Hwid);
                    var beat = new Dictionary<string, object> { { "ok", true }, { "auth", Auth(s) }, { "inGame", false }, { "sigVersion", sigVersion } };
                    if (ban != null) { beat["banned"] = ban; Log("banned on beat: " + s.Hwid.Substring(0, 12)); }
                    return beat;
                case "/api/launcher/identify":
                    lock (Identities) Identities[s.Hwid] = body["ids"];
                    Keep("identities", new Dictionary<string, object> { { "device", s.Hwid }, { "ids", body["ids"] } });
                    Log("identities of " + s.Hwid.Substring(0, 12) + ": " + json.Serialize(body["ids"]));
                    return new Dictionary<string, object> { { "ok", true } };
                case "/api/launcher/account":
                    var acc = new Dictionary<string, object> { { "auth", Auth(s) } };
                    if (s.GiveAccountToken && s.UserId != null)
                    {
                        var t = NewToken();
                        lock (accounts) accounts[t] = s.UserId;
                        acc["accountToken"] = t;
                        s.GiveAccountToken = false;
                    }
                    return acc;
                case "/api/launcher/login":
                    if (!(bool)Settings()["authAvailable"]) return new Dictionary<string, object> { { "ok", false }, { "error", "El inicio de sesión no está disponible." } };
                    s.LoginCode = NewToken();
                    return new Dictionary<string, object> { { "ok", true }, { "url", baseUrl + "/login/" + s.LoginCode } };
                case "/api/launcher/logout":
                    s.UserId = null;
                    Log("logout on " + s.Hwid.Substring(0, 12));
                    return new Dictionary<string, object> { { "auth", Auth(s) } };
                case "/api/launcher/signatures":
                    var sigs = Signatures(out sigVersion);
                    return new Dictionary<string, object> { { "signatures", sigs }, { "sigVersion", sigVersion } };
                case "/api/launcher/evidence":
                    var shots = (object[])body["shots"] ?? new object[0];
                    var folder = Path.Combine(dir, "received", "evidence");
                    Directory.CreateDirectory(folder);
                    var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff");
                    foreach (Dictionary<string, object> shot in shots)
                        File.WriteAllBytes(Path.Combine(folder, stamp + "-" + Str(shot, "monitor") + ".jpg"), Convert.FromBase64String(Str(shot, "jpg")));
                    body["device"] = s.Hwid;
                    lock (Evidence) Evidence.Add(body);
                    Log("evidence from " + s.Hwid.Substring(0, 12) + ": " + Str(body, "kind") + " " + Str(body, "pattern") + ", " + shots.Length + " capturas en " + folder);
                    return new Dictionary<string, object> { { "ok", true } };
            }
            return null;
        }

        Dictionary<string, object> Hello(Dictionary<string, object> body)
        {
            var hwid = Str(body, "hwid");
            if (hwid.Length < 12) return new Dictionary<string, object> { { "ok", false }, { "error", "Equipo no identificado." } };
            var ban = BanOf(hwid);
            if (ban != null) { Log("banned device said hello: " + hwid.Substring(0, 12)); return new Dictionary<string, object> { { "ok", false }, { "error", "Este equipo está baneado: " + ban } }; }
            var s = new Session { Token = NewToken(), Hwid = hwid };
            string user;
            lock (accounts) if (accounts.TryGetValue(Str(body, "account"), out user)) s.UserId = user;
            lock (sessions) sessions[s.Token] = s;
            var set = Settings();
            string sigVersion;
            var sigs = Signatures(out sigVersion);
            Log("hello from " + hwid.Substring(0, 12) + " (" + Str(body, "pcName") + ", " + Str(body, "version") + ")" + (s.UserId != null ? " with account " + s.UserId : ""));
            return new Dictionary<string, object> {
                { "ok", true }, { "token", s.Token }, { "connect", set["connect"] }, { "discord", set["discord"] }, { "heartbeatSec", set["heartbeatSec"] },
                { "discordAppId", set["discordAppId"] }, { "auth", Auth(s) }, { "signatures", sigs }, { "sigVersion", sigVersion }
            };
        }

        void Watch(HttpListenerContext c)
        {
            Session s;
            lock (sessions) sessions.TryGetValue(c.Request.QueryString["token"] ?? "", out s);
            if (s == null) { c.Response.StatusCode = 404; c.Response.Close(); return; }
            c.Response.SendChunked = true;
            c.Response.ContentType = "application/octet-stream";
            var st = c.Response.OutputStream;
            st.WriteByte((byte)'\n'); st.Flush();
            lock (s.Watchers) s.Watchers.Add(st);
        }

        void Login(HttpListenerContext c, string code)
        {
            Session s;
            lock (sessions) s = sessions.Values.FirstOrDefault(x => x.LoginCode == code);
            if (s == null) { Send(c, "text/html; charset=utf-8", Encoding.UTF8.GetBytes("<h1>Enlace caducado</h1>")); return; }
            s.LoginCode = null;
            s.UserId = Str((Dictionary<string, object>)Settings()["user"], "id");
            s.GiveAccountToken = true;
            Log("account " + s.UserId + " linked to " + s.Hwid.Substring(0, 12));
            Send(c, "text/html; charset=utf-8", Encoding.UTF8.GetBytes("<h1>Cuenta vinculada</h1><p>Ya puedes volver a AJ Guard.</p>"));
            Push(s, (byte)'A');
        }

        Dictionary<string, object> Manifest()
        {
            var path = Path.Combine(dir, "update", "manifest.json");
            return File.Exists(path) ? (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(path)) : null;
        }

        /// <summary>An update when update/manifest.json names a package of another version: {version, file, sig, notes}.</summary>
        Dictionary<string, object> Update(string current)
        {
            var m = Manifest();
            var file = m == null ? null : Path.Combine(dir, "update", Path.GetFileName(Str(m, "file")));
            if (file == null || !File.Exists(file) || Str(m, "version") == current) return new Dictionary<string, object> { { "update", false } };
            var data = File.ReadAllBytes(file);
            string sha;
            using (var h = SHA256.Create()) sha = Hex(h.ComputeHash(data));
            return new Dictionary<string, object> {
                { "update", true }, { "version", Str(m, "version") }, { "path", "/download/update/" + Path.GetFileName(file) },
                { "sha256", sha }, { "sig", Str(m, "sig") }, { "size", data.Length }, { "notes", Str(m, "notes") }
            };
        }

        void Download(HttpListenerContext c, string name)
        {
            var m = Manifest();
            if (m == null || Path.GetFileName(Str(m, "file")) != name) { c.Response.StatusCode = 404; c.Response.Close(); return; }
            Send(c, "application/octet-stream", File.ReadAllBytes(Path.Combine(dir, "update", name)));
        }
    }
}
