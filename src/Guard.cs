/*
 * Runs the client side of a machine-bound protection session against the server at
 * Config.ServerUrl. A network thread fingerprints the machine and may self-update, then registers
 * through a hello call that returns a token, heartbeat period, account state and signatures.
 * Heartbeats then carry queued findings and bring back account, ban, in-game and signature-version
 * state. A scan thread matches processes, window titles, modules of a game process and loaded
 * drivers against the signatures, queuing each new match under a shared lock, while a watch thread
 * holds a long GET open whose bytes wake the heartbeat early. A ban clears the running flag, which
 * ends every loop, and kills processes with a fixed name prefix.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace BradeZo
{
    /// <summary>
    /// StateChanged and Updated are raised on whichever background thread caused the change, so
    /// handlers never run on the UI thread unless they marshal to it themselves.
    /// </summary>
    public sealed class Guard
    {
        /// <summary>
        /// Sent in the device record, in every User-Agent header and to Updater.Query as the
        /// current version.
        /// </summary>
        public const string Version = "1.6.0";
        /// <summary>
        /// Raised by SetState, and again by FetchPublic with the unchanged state so listeners can
        /// repaint the server status.
        /// </summary>
        public event Action<GuardState, string> StateChanged;
        public event Action Updated;
        public GuardState State { get; private set; }
        public string Connect { get; private set; }
        public string DiscordInvite { get; private set; }
        /// <summary>
        /// Stays null until the first FetchPublic that returns a status object.
        /// </summary>
        public bool? ServerOnline { get; private set; }
        public int PlayersOnline { get; private set; }
        public AuthInfo Auth = new AuthInfo();
        public System.Drawing.Image Avatar;
        /// <summary>
        /// Counts from the latest pass of the matching scan, written only by the scan thread.
        /// </summary>
        public int WindowsSeen, ModulesSeen, DriversSeen;
        public bool GameRunning;
        public bool WatchConnected;
        public bool InGame { get { return inGame; } }
        /// <summary>
        /// Number of process IDs cached as already scanned; it shrinks as processes exit.
        /// </summary>
        public int Watched { get { lock (procNames) return procNames.Count; } }
        public int Rules { get { return sigs.Count; } }
        /// <summary>
        /// Distinct finding keys recorded since the last signature load, not the number sent to the
        /// server.
        /// </summary>
        public int Alerts { get { lock (gate) return reported.Count; } }
        /// <summary>
        /// Keyed by scan name, set by Mark under a lock on this dictionary, so readers should lock
        /// it too.
        /// </summary>
        public readonly Dictionary<string, DateTime> LastScan = new Dictionary<string, DateTime>();
        volatile bool running = true;
        string lastText = "";
        /// <summary>
        /// End of the window opened by BeginLogin; while it lasts and the user is not logged in,
        /// the heartbeat waits 2.5 s instead of heartbeatSec.
        /// </summary>
        DateTime loginUntil = DateTime.MinValue;
        /// <summary>
        /// pollAccount is set by an 'A' byte from the watch stream or by an auth state change;
        /// recheckAccount is set by Recheck. PollAccount consumes and clears both.
        /// </summary>
        volatile bool pollAccount, recheckAccount;
        volatile bool inGame;
        /// <summary>
        /// URL most recently requested for the avatar, so a download that finishes after a newer
        /// request is discarded.
        /// </summary>
        string avatarLoaded = "";
        string discordAppId = "";
        /// <summary>
        /// Serialized identity last accepted by the server; an identical body is not posted again.
        /// </summary>
        string lastIdsJson = "";
        /// <summary>
        /// The background update check first runs 20 minutes after construction; the startup check
        /// in Run does not use this field.
        /// </summary>
        DateTime nextUpdateCheck = DateTime.UtcNow.AddMinutes(20);
        DateTime nextIdentity = DateTime.MinValue;
        DateTime nextPublic = DateTime.MinValue;

        /// <summary>
        /// The length limit is raised so that large bodies, such as evidence payloads, serialize
        /// and parse without hitting the default cap.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Guards findings and reported together, so deduplication and queueing happen as one step.
        /// </summary>
        readonly object gate = new object();
        /// <summary>
        /// Pending findings in the shape built by Report; drained by a beat or bye and reinserted
        /// at the front if that send fails, keeping older items ahead of newer ones.
        /// </summary>
        readonly List<Dictionary<string, object>> findings = new List<Dictionary<string, object>>();
        /// <summary>
        /// Deduplication keys "kind|pattern|target"; cleared by LoadSignatures, so a match is
        /// reported again after a signature reload.
        /// </summary>
        readonly HashSet<string> reported = new HashSet<string>();
        /// <summary>
        /// Auto-reset, so each Set wakes a single wait in the heartbeat loop; several Sets before
        /// that wait collapse into one beat.
        /// </summary>
        readonly AutoResetEvent beatNow = new AutoResetEvent(false);

        /// <summary>
        /// token stays null until Hello succeeds, and most network methods return early while it is
        /// null.
        /// </summary>
        string token, hwid, exeHash;
        Dictionary<string, object> device;
        /// <summary>
        /// 0 or 1, swapped atomically so the bye post is attempted at most once per instance.
        /// </summary>
        int byeSent = 0;
        /// <summary>
        /// Maps process ID to process name. A present ID means that process was already scanned,
        /// and ScanWindows uses the name to find a window's owner.
        /// </summary>
        readonly Dictionary<int, string> procNames = new Dictionary<int, string>();
        /// <summary>
        /// The live long-poll request, published so Stop can abort it from another thread and
        /// unblock the read.
        /// </summary>
        volatile HttpWebRequest watchReq;

        /// <summary>
        /// Keyed by path, size and write time, so a changed file is hashed again; used only from
        /// the scan thread and never trimmed.
        /// </summary>
        readonly Dictionary<string, string> hashCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Owner names compared with Process.ProcessName, so entries carry no ".exe"; windows of
        /// these processes skip the title checks.
        /// </summary>
        static readonly HashSet<string> WindowWhitelist = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "chrome", "msedge", "firefox", "opera", "opera_gx", "brave", "vivaldi", "iexplore", "msedgewebview2",
            "discord", "discordptb", "discordcanary", "telegram", "whatsapp", "explorer", "code", "notepad",
            "notepad++", "spotify", "obs64", "steamwebhelper", "searchhost", "applicationframehost", "textinputhost",
            "devenv", "sublime_text", "winword", "excel", "powerpnt", "teams", "ms-teams", "slack", "BradeZo"
        };

        /// <summary>
        /// Replaced as a whole list by LoadSignatures rather than edited, so a scan enumerating the
        /// old list is not disturbed.
        /// </summary>
        List<Sig> sigs = new List<Sig>();
        string sigVersion = "";
        /// <summary>
        /// Default until Hello applies the server value, which is floored at 5 seconds.
        /// </summary>
        int heartbeatSec = 10;

        /// <summary>
        /// Sets process-wide ServicePointManager options that every HttpWebRequest here relies on,
        /// then starts Run on a background thread that does not keep the process alive.
        /// </summary>
        public void Start()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.DefaultConnectionLimit = 12;
            var t = new Thread(Run) { IsBackground = true, Name = "BradeZo.Net", Priority = ThreadPriority.BelowNormal };
            t.Start();
        }

        /// <summary>
        /// Clears running first so all loops exit at their next check, flushes pending findings
        /// with a blocking bye of up to 4 s, then aborts the watch request stuck in Read.
        /// </summary>
        public void Stop()
        {
            running = false;
            SendBye();
            AbortWatch();
        }

        void SendBye()
        {
            // No session means nothing to close; the exchange makes a second caller, such as
            // TryUpdate after Stop, return without posting.
            if (token == null || Interlocked.Exchange(ref byeSent, 1) == 1) return;
            Dictionary<string, object>[] rest;
            // The queue is drained under the lock; a failed post reinserts the items at the front.
            lock (gate) { rest = findings.ToArray(); findings.Clear(); }
            try { Post("/api/launcher/bye", new Dictionary<string, object> { { "token", token }, { "findings", rest } }, 4000); }
            catch { lock (gate) findings.InsertRange(0, rest); }
        }

        /// <summary>
        /// Copies the field to a local so a concurrent reset to null in WatchLoop cannot cause a
        /// null dereference; errors from Abort are ignored.
        /// </summary>
        void AbortWatch() { var r = watchReq; if (r != null) { try { r.Abort(); } catch { } } }

        /// <summary>
        /// Holds one streaming GET at a time and reads single-byte commands from it until the
        /// server closes the stream, a timeout fires or Stop aborts it, then reconnects after a
        /// delay.
        /// </summary>
        void WatchLoop()
        {
            // Reconnect delay in ms, from 300 up to a 5000 cap.
            var backoff = 300;
            while (running)
            {
                string q = token;
                // Waits for Hello to supply a token before connecting.
                if (q == null) { Thread.Sleep(500); continue; }
                var t0 = DateTime.UtcNow;
                int wait = -1;
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(Config.ServerUrl.TrimEnd('/') + "/api/launcher/watch?token=" + Uri.EscapeDataString(q));
                    // The 45 s read timeout makes a connection that stays silent that long throw,
                    // which leads to a reconnect.
                    req.Method = "GET"; req.UserAgent = "BradeZo/" + Version; req.Proxy = null; req.Timeout = 10000; req.ReadWriteTimeout = 45000; req.KeepAlive = true;
                    // Published before the blocking call so AbortWatch can cancel it.
                    watchReq = req;
                    using (var res = (HttpWebResponse)req.GetResponse())
                    using (var st = res.GetResponseStream())
                    {
                        var buf = new byte[64];
                        WatchConnected = true;
                        int n;
                        while (running && (n = st.Read(buf, 0, buf.Length)) > 0)
                            for (int i = 0; i < n; i++)
                            {
                                // A 'B' byte asks for an immediate heartbeat; an 'A' byte also
                                // flags an account poll for the heartbeat thread to run. Every byte
                                // of the chunk is read, so an 'A' after a 'B' still counts.
                                if (buf[i] == (byte)'B') { beatNow.Set(); continue; }
                                if (buf[i] == (byte)'A') { pollAccount = true; beatNow.Set(); }
                            }
                    }
                }
                catch (WebException we)
                {
                    var r = we.Response as HttpWebResponse;
                    // An HTTP error status sets a fixed delay: 120 s on 404 and 2 s on any other
                    // status, leaving backoff unchanged. Failures with no response keep wait at -1
                    // and use the backoff below.
                    if (r != null) { wait = (r.StatusCode == HttpStatusCode.NotFound) ? 120000 : 2000; r.Close(); }
                }
                catch { }
                finally { watchReq = null; WatchConnected = false; }
                if (!running) return;
                if (wait < 0)
                {
                    // A connection that lasted over 20 s resets the delay to 300 ms; quick drops
                    // double it. For example, drops after 3 s each give 600, 1200, 2400, 4800,
                    // then 5000 ms.
                    backoff = ((DateTime.UtcNow - t0).TotalSeconds > 20) ? 300 : Math.Min(5000, backoff * 2);
                    // Also wakes a heartbeat, so commands possibly missed while disconnected are
                    // covered by an immediate beat.
                    beatNow.Set();
                    wait = backoff;
                }
                Thread.Sleep(wait);
            }
        }

        /// <summary>
        /// The handler runs synchronously on the caller's thread; the delegate is copied first so
        /// an unsubscribe between check and call cannot null it.
        /// </summary>
        void SetState(GuardState s, string msg)
        {
            State = s;
            var h = StateChanged;
            if (h != null) h(s, msg);
        }

        /// <summary>
        /// True for 5 minutes after BeginLogin, ending early once auth reports a login.
        /// </summary>
        public bool LoginInProgress { get { return DateTime.UtcNow < loginUntil && !Auth.LoggedIn; } }

        /// <summary>
        /// Needs an Active or Reconnecting session and, when the server requires an account, a
        /// positive Auth.Ok.
        /// </summary>
        public bool CanConnect { get { return (State == GuardState.Active || State == GuardState.Reconnecting) && (!Auth.Required || Auth.Ok); } }

        /// <summary>
        /// First 12 hex characters of the SHA-256 fingerprint, or empty before CollectDevice has
        /// run.
        /// </summary>
        public string DeviceId { get { return hwid == null ? "" : hwid.Substring(0, 12); } }

        /// <summary>
        /// Replaced by CollectDevice, which always adds the machine name under "pc".
        /// </summary>
        public Dictionary<string, object> SpecsInfo = new Dictionary<string, object>();

        /// <summary>
        /// Keeps a fixed order: fingerprint the device, offer an update, retry Hello every 10 s,
        /// start the scan and watch threads, then run the heartbeat loop until stopped or banned.
        /// </summary>
        void Run()
        {
            SetState(GuardState.Starting, "Inicializando protección…");
            try { CollectDevice(); }
            catch (Exception ex) { SetState(GuardState.Error, "No se pudo identificar el equipo: " + ex.Message); return; }
            // TryUpdate returns true only when the process is about to exit after relaunching the
            // new build.
            if (TryUpdate(false)) return;
            while (running && !Hello()) Thread.Sleep(10000);
            // Hello also returns false after a ban, so the state is checked before starting the
            // scanners.
            if (!running || State == GuardState.Banned) return;
            var scanner = new Thread(ScanLoop) { IsBackground = true, Name = "BradeZo.Scan", Priority = ThreadPriority.Lowest };
            scanner.Start();
            var watch = new Thread(WatchLoop) { IsBackground = true, Name = "BradeZo.Watch", Priority = ThreadPriority.BelowNormal };
            watch.Start();
            DeclareIdentity();
            int fails = 0;
            DateTime lastOk = DateTime.MinValue;
            while (running)
            {
                // pulled is true when beatNow woke the wait and false when the wait timed out.
                bool pulled = beatNow.WaitOne(LoginInProgress ? 2500 : heartbeatSec * 1000);
                if (!running) return;
                try
                {
                    bool hasPending;
                    lock (gate) hasPending = findings.Count > 0;
                    // A timed-out wait with nothing queued, arriving before the next beat is due,
                    // only polls the account. With heartbeatSec 10, a beat at 0 s sets lastOk to 9
                    // s, so login-mode waits ending at 2.5, 5 and 7.5 s poll, and the wait ending
                    // at 10 s sends a beat.
                    if (!pulled && !hasPending && DateTime.UtcNow < lastOk)
                    {
                        PollAccount();
                        continue;
                    }
                    // Set before the post, so the next beat's due time counts from this attempt
                    // even when it fails.
                    lastOk = DateTime.UtcNow.AddSeconds(heartbeatSec - 1);
                    Dictionary<string, object>[] batch;
                    lock (gate) { batch = findings.ToArray(); findings.Clear(); }
                    Dictionary<string, object> r;
                    // A post that throws puts the batch back in front too, so a later beat still
                    // sends it.
                    try { r = Post("/api/launcher/beat", new Dictionary<string, object> { { "token", token }, { "findings", batch } }, 8000); }
                    catch { lock (gate) findings.InsertRange(0, batch); throw; }
                    // A refused beat puts the batch back. A session error runs Hello for a new
                    // token and loops without counting a failure; any other error throws into the
                    // failure counter.
                    if (!(r.ContainsKey("ok") && (bool)r["ok"]))
                    {
                        lock (gate) findings.InsertRange(0, batch);
                        if (Str(r, "error") == "session") { Hello(); continue; }
                        throw new Exception(Str(r, "error"));
                    }
                    fails = 0;
                    var prevAccount = Auth.State;
                    // ApplyAuth is true only when the response has an auth block; an account state
                    // change then schedules a full account poll.
                    if (ApplyAuth(r) && prevAccount != Auth.State) pollAccount = true;
                    if (pollAccount || recheckAccount || LoginInProgress) PollAccount();
                    // Evidence is attempted before Banned kills the game, though TakeEvidence may
                    // skip it because of its limits.
                    if (r.ContainsKey("banned") && r["banned"] != null)
                    {
                        var ban = Convert.ToString(r["banned"]);
                        TakeEvidence(new Sig { Kind = "ban", Pattern = "servidor", Action = "ban", Label = ban }, "baneo del servidor", ban);
                        Banned("Baneado por AJ Guard: " + ban);
                        return;
                    }
                    DeclareIdentity();
                    if (DateTime.UtcNow >= nextPublic) { nextPublic = DateTime.UtcNow.AddSeconds(30); FetchPublic(); }
                    bool was = inGame;
                    // A missing or non-boolean inGame value counts as not in game.
                    inGame = r.ContainsKey("inGame") && r["inGame"] is bool && (bool)r["inGame"];
                    if (was != inGame) Touch();
                    var extra = inGame ? "Dentro del servidor · protección activa" : "Protección activa · escaneo en tiempo real";
                    // The state event is raised only when the state or text differs, not on every
                    // beat.
                    if (State != GuardState.Active || extra != lastText) { lastText = extra; SetState(GuardState.Active, extra); }
                    // Any mismatch with the loaded signature version fetches the whole set again.
                    if (Str(r, "sigVersion") != sigVersion) RefreshSignatures();
                    // Background updates are checked only outside the game, at most every 20
                    // minutes, and quietly, without status messages.
                    if (!inGame && DateTime.UtcNow >= nextUpdateCheck)
                    {
                        nextUpdateCheck = DateTime.UtcNow.AddMinutes(20);
                        if (TryUpdate(true)) return;
                    }
                }
                catch
                {
                    // One failed beat is tolerated. From the second consecutive failure the state
                    // shows Reconnecting, and a successful beat resets the count.
                    if (++fails >= 2) SetState(GuardState.Reconnecting, "Sin conexión con el servidor de seguridad, reintentando…");
                }
            }
        }

        /// <summary>
        /// Builds a fresh AuthInfo from the "auth" block and swaps it in whole, so readers see
        /// either the old or the new object. Blank state and role fall back to fixed defaults.
        /// </summary>
        bool ApplyAuth(Dictionary<string, object> r)
        {
            var authData = r.ContainsKey("auth") ? r["auth"] as Dictionary<string, object> : null;
            if (authData == null) return false;
            var info = new AuthInfo
            {
                Required = authData.ContainsKey("required") && authData["required"] is bool && (bool)authData["required"],
                Available = authData.ContainsKey("available") && authData["available"] is bool && (bool)authData["available"],
                State = Str(authData, "state").Length > 0 ? Str(authData, "state") : "login",
                Message = Str(authData, "message"),
                Device = Str(authData, "device"),
                Role = Str(authData, "role").Length > 0 ? Str(authData, "role") : "Ciudadano"
            };
            var u = authData.ContainsKey("user") ? authData["user"] as Dictionary<string, object> : null;
            if (u != null)
            {
                info.UserId = Str(u, "id");
                info.UserName = Str(u, "name");
                info.UserTag = Str(u, "username");
                info.AvatarUrl = Str(u, "avatar");
            }
            // Only the listed fields count as a change; a new Role, Device, UserName or UserTag
            // alone does not raise Updated.
            bool changed = info.Required != Auth.Required || info.State != Auth.State || info.UserId != Auth.UserId || info.Message != Auth.Message || info.AvatarUrl != Auth.AvatarUrl || info.Available != Auth.Available;
            Auth = info;
            // Logging out drops the avatar; a logged-in user with a different URL starts a new
            // download.
            if (!info.LoggedIn) { Avatar = null; avatarLoaded = ""; }
            else if (info.AvatarUrl != avatarLoaded) LoadAvatar(info.AvatarUrl);
            if (changed) Touch();
            return true;
        }

        void LoadAvatar(string url)
        {
            // Recorded before the download so a later call supersedes this one. Only https URLs
            // under the fixed avatar CDN prefix are fetched; anything else clears Avatar.
            avatarLoaded = url;
            if (!url.StartsWith("https://cdn.discordapp.com/avatars/", StringComparison.Ordinal)) { Avatar = null; return; }
            new Thread(() =>
            {
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(url); req.UserAgent = "BradeZo/" + Version; req.Timeout = req.ReadWriteTimeout = 8000;
                    using (var res = (HttpWebResponse)req.GetResponse())
                    using (var st = res.GetResponseStream())
                    using (var ms = new MemoryStream())
                    {
                        // Skips bodies announced as over 2 MiB (2 × 1024 × 1024 bytes); an unknown
                        // length (-1) passes.
                        if (res.ContentLength > 2097152) return;
                        st.CopyTo(ms);
                        // The image gets its own stream, left undisposed, because System.Drawing
                        // images keep reading the stream they were created from.
                        var img = System.Drawing.Image.FromStream(new MemoryStream(ms.ToArray()));
                        // Applied only if no newer URL was requested while this one downloaded.
                        if (avatarLoaded == url) { Avatar = img; Touch(); }
                    }
                }
                catch { }
            }) { IsBackground = true, Name = "BradeZo.Avatar" }.Start();
        }

        void PollAccount()
        {
            if (token == null) return;
            bool recheck = recheckAccount;
            // Both flags are cleared before the post, so a failed request is not retried until
            // something sets them again.
            pollAccount = false; recheckAccount = false;
            try
            {
                var r = Post("/api/launcher/account", new Dictionary<string, object> { { "token", token }, { "recheck", recheck } }, 8000);
                ApplyAuth(r);
                var save = Str(r, "accountToken");
                // A server-issued account token is persisted, and Hello sends it back in the next
                // session.
                if (save.Length > 0) Account.Save(save);
                // A confirmed login ends the fast-polling window.
                if (Auth.LoggedIn) loginUntil = DateTime.MinValue;
                // An explicit recheck always refreshes listeners, even when ApplyAuth saw no
                // change.
                if (recheck) Touch();
            }
            catch { }
        }

        /// <summary>
        /// Returns "" on success, or a message for the user when there is no session, the server
        /// refuses, the URL fails the prefix check or the request fails.
        /// </summary>
        public string BeginLogin()
        {
            if (token == null) return "AJ Guard aún no ha conectado con el servidor.";
            try
            {
                var r = Post("/api/launcher/login", new Dictionary<string, object> { { "token", token } }, 8000);
                var u = Str(r, "url");
                // The login URL is opened only if the server says ok and the URL sits under
                // Config.ServerUrl; otherwise the server's error or a generic message is returned.
                if (!(r.ContainsKey("ok") && (bool)r["ok"]) || !u.StartsWith(Config.ServerUrl.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))
                    return Str(r, "error").Length > 0 ? Str(r, "error") : "El servidor no pudo iniciar la sesión.";
                // Opens the URL through explorer.exe as one quoted argument, then opens a 5-minute
                // window of 2.5 s polling and wakes the heartbeat at once.
                Process.Start("explorer.exe", "\"" + u + "\"");
                loginUntil = DateTime.UtcNow.AddMinutes(5);
                beatNow.Set();
                Touch();
                return "";
            }
            catch { return "No se pudo contactar con el servidor. Revisa tu conexión."; }
        }

        /// <summary>
        /// The next PollAccount sends recheck = true and raises Updated afterwards.
        /// </summary>
        public void Recheck() { recheckAccount = true; beatNow.Set(); }

        /// <summary>
        /// Clears the stored account and the login window at once. The server call runs on a
        /// background thread with the token captured now, and Updated is raised whether or not the
        /// call succeeds.
        /// </summary>
        public void Logout()
        {
            Account.Clear();
            loginUntil = DateTime.MinValue;
            var savedToken = token;
            new Thread(() =>
            {
                try { if (savedToken != null) ApplyAuth(Post("/api/launcher/logout", new Dictionary<string, object> { { "token", savedToken } }, 8000)); }
                catch { }
                Touch();
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The delegate is copied before the null check so an unsubscribe cannot null it between
        /// check and call.
        /// </summary>
        void Touch() { var h = Updated; if (h != null) h(); }

        void Mark(string scan) { lock (LastScan) LastScan[scan] = DateTime.UtcNow; }

        /// <summary>
        /// Rate-limited: the next attempt waits 120 s when the collected ids include a "discord"
        /// entry, 15 s otherwise or after an error. Hello resets both fields so a new token gets
        /// the ids again.
        /// </summary>
        void DeclareIdentity()
        {
            if (token == null || DateTime.UtcNow < nextIdentity) return;
            try
            {
                var ids = Identity.Collect(discordAppId);
                nextIdentity = DateTime.UtcNow.AddSeconds(ids.ContainsKey("discord") ? 120 : 15);
                var body = json.Serialize(ids);
                // Unchanged identity is not re-posted; only a reply with ok true records the body
                // as sent.
                if (body == lastIdsJson) return;
                var r = Post("/api/launcher/identify", new Dictionary<string, object> { { "token", token }, { "ids", ids } }, 6000);
                if (r.ContainsKey("ok") && (bool)r["ok"]) lastIdsJson = body;
            }
            catch { nextIdentity = DateTime.UtcNow.AddSeconds(15); }
        }

        /// <summary>
        /// Unauthenticated GET of the public status. ServerOnline becomes true only for a boolean
        /// true flag, and a missing player count reads as 0.
        /// </summary>
        void FetchPublic()
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(Config.ServerUrl.TrimEnd('/') + "/api/public");
                req.UserAgent = "BradeZo/" + Version; req.Proxy = null; req.Timeout = req.ReadWriteTimeout = 6000;
                using (var res = (HttpWebResponse)req.GetResponse())
                using (var rdr = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                {
                    var o = json.DeserializeObject(rdr.ReadToEnd()) as Dictionary<string, object>;
                    var s = (o != null && o.ContainsKey("status")) ? o["status"] as Dictionary<string, object> : null;
                    if (s == null) return;
                    ServerOnline = s.ContainsKey("fivem") && s["fivem"] is bool && (bool)s["fivem"];
                    PlayersOnline = s.ContainsKey("online") ? Convert.ToInt32(s["online"]) : 0;
                    var h = StateChanged;
                    // Re-raises the current state only while Active, reusing the last status text
                    // or the default one.
                    if (h != null && State == GuardState.Active) h(State, lastText.Length > 0 ? lastText : "Protección activa · escaneo en tiempo real");
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns false when updates are disabled, none is offered or any step throws. On success
        /// the process exits after Query, Download with progress, Stage with Config.UpdateKey, Swap
        /// and Relaunch. When quiet is false, each step is shown through SetState.
        /// </summary>
        bool TryUpdate(bool quiet)
        {
            if (!Updater.Enabled) return false;
            string ua = "BradeZo/" + Version;
            try
            {
                var u = Updater.Query(Config.ServerUrl, Version, ua, 6000);
                if (u == null) return false;
                string exe = Application.ExecutablePath;
                if (!quiet) SetState(GuardState.Starting, "Actualizando AJ Guard a " + u.Version + "…");
                var bytes = Updater.Download(Config.ServerUrl, u, ua, delegate(int pct) { if (!quiet) SetState(GuardState.Starting, "Descargando la actualización " + u.Version + " · " + pct + " %"); });
                var staged = Updater.Stage(exe, bytes, u, Config.UpdateKey);
                if (!quiet) SetState(GuardState.Starting, "Instalando la actualización…");
                Updater.Swap(exe, staged);
                try { Updater.Relaunch(exe); }
                catch (Exception) { Updater.Revert(exe); throw; }
                // Loops stop and pending findings are flushed before the process exits.
                running = false;
                SendBye();
                Environment.Exit(0);
                return true;
            }
            catch (Exception) { return false; }
        }

        bool Hello()
        {
            try
            {
                // Works on a copy so the stored account token never enters the shared device
                // record.
                var d = new Dictionary<string, object>(device);
                var savedAccount = Account.Load();
                if (savedAccount.Length > 0) d["account"] = savedAccount;
                var r = Post("/api/launcher/hello", d, 10000);
                if (!(r.ContainsKey("ok") && (bool)r["ok"]))
                {
                    var err = Str(r, "error");
                    // A refusal whose error contains the ban word, in any case, is treated as a
                    // ban and ends all loops.
                    if (err.IndexOf("baneado", StringComparison.OrdinalIgnoreCase) >= 0) { Banned(err); return false; }
                    SetState(GuardState.Error, err.Length > 0 ? err : "El servidor rechazó la conexión.");
                    return false;
                }
                token = Str(r, "token");
                Connect = Str(r, "connect");
                DiscordInvite = Str(r, "discord");
                // heartbeatSec must be present: a missing key throws and lands in the catch as a
                // connection error. The floor turns a server value of 2 into 5.
                heartbeatSec = Math.Max(5, Convert.ToInt32(r["heartbeatSec"]));
                discordAppId = Str(r, "discordAppId");
                // Forces the identity to be declared again under the new token.
                lastIdsJson = ""; nextIdentity = DateTime.MinValue;
                if (!ApplyAuth(r)) Auth = new AuthInfo();
                // A stored account that did not yield a login while login is available is
                // discarded.
                if (savedAccount.Length > 0 && !Auth.LoggedIn && Auth.Available) Account.Clear();
                // A response without "signatures" throws here and counts as a failed hello.
                LoadSignatures(r);
                SetState(GuardState.Active, "Protección activa · escaneo en tiempo real");
                return true;
            }
            catch
            {
                SetState(GuardState.Error, "No se pudo contactar con el servidor de seguridad. Reintentando…");
                return false;
            }
        }

        /// <summary>
        /// Clearing running ends the heartbeat, scan and watch loops at their next check.
        /// </summary>
        void Banned(string reason)
        {
            running = false;
            SetState(GuardState.Banned, reason);
            KillGame();
        }

        void RefreshSignatures()
        {
            // Errors are ignored; sigVersion stays stale, so the next beat tries again.
            try { LoadSignatures(Post("/api/launcher/signatures", new Dictionary<string, object> { { "token", token } }, 8000)); }
            catch { }
        }

        /// <summary>
        /// Patterns are lowercased. Non-hash kinds become a whole-string, case-insensitive glob
        /// where only * is special: "cheat*.exe" becomes ^cheat.*\.exe$ and matches
        /// "CheatTool.EXE". Hash kinds keep Re null and are compared as lowercase hex.
        /// </summary>
        void LoadSignatures(Dictionary<string, object> r)
        {
            var list = new List<Sig>();
            foreach (Dictionary<string, object> s in (System.Collections.IEnumerable)r["signatures"])
            {
                var k = new Sig { Kind = Str(s, "kind"), Pattern = Str(s, "pattern").ToLowerInvariant(), Action = Str(s, "action"), Label = Str(s, "label") };
                if (k.Kind != "hash") k.Re = new Regex("^" + Regex.Escape(k.Pattern).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
                list.Add(k);
            }
            sigs = list;
            sigVersion = Str(r, "sigVersion");
            // Clearing both sets makes the next process scan re-examine every running process and
            // report matches again under the new rules.
            lock (gate) reported.Clear();
            lock (procNames) procNames.Clear();
        }

        /// <summary>
        /// 64 lowercase hex characters of the SHA-256 of the UTF-8 bytes.
        /// </summary>
        static string Sha(string s)
        {
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(s)));
        }

        static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            foreach (var x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Returns the first instance value with at least 4 characters that is not a known
        /// placeholder, "none" or all zeros; "00000000" trims to empty and is skipped. Any WMI
        /// error yields "".
        /// </summary>
        static string Wmi(string cls, string prop, string where)
        {
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT " + prop + " FROM " + cls + (where == null ? "" : " WHERE " + where)))
                    foreach (ManagementObject o in s.Get())
                    {
                        var v = Convert.ToString(o[prop]).Trim();
                        var low = v.ToLowerInvariant();
                        if (v.Length >= 4 && !low.Contains("o.e.m") && !low.Contains("default string") && !low.Contains("system serial") && low != "none" && low.Trim('0').Length > 0) return v;
                    }
            }
            catch { }
            return "";
        }

        void CollectDevice()
        {
            string machineGuid = "";
            // The 64-bit registry view is opened explicitly so a 32-bit process reads the same
            // MachineGuid as a 64-bit one.
            using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                if (k != null) machineGuid = Convert.ToString(k.GetValue("MachineGuid"));
            string board = Wmi("Win32_BaseBoard", "SerialNumber", null);
            string bios = Wmi("Win32_BIOS", "SerialNumber", null);
            string disk = Wmi("Win32_DiskDrive", "SerialNumber", "Index = 0");
            string cpu = Wmi("Win32_Processor", "ProcessorId", null);
            string uuid = Wmi("Win32_ComputerSystemProduct", "UUID", null);
            // Empty components keep their slot, so the combined hash depends on which values were
            // readable, in this fixed order.
            hwid = Sha(string.Join("|", new[] { machineGuid, board, bios, disk, cpu, uuid }).ToLowerInvariant());

            // Each readable component is also hashed separately with its own label prefix; the
            // processor id appears only in the combined hash.
            var parts = new Dictionary<string, object>();
            if (machineGuid.Length > 0) parts["mg"] = Sha("mg:" + machineGuid.ToLowerInvariant());
            if (board.Length > 0) parts["board"] = Sha("board:" + board.ToLowerInvariant());
            if (bios.Length > 0) parts["bios"] = Sha("bios:" + bios.ToLowerInvariant());
            if (disk.Length > 0) parts["disk"] = Sha("disk:" + disk.ToLowerInvariant());
            if (uuid.Length > 0) parts["uuid"] = Sha("uuid:" + uuid.ToLowerInvariant());
            // MACs come only from Ethernet and Wi-Fi adapters. The length filter keeps 6-byte
            // addresses ("AA:BB:CC:DD:EE:FF" is 17 characters), and at most 10 distinct ones are
            // kept.
            string[] macs = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet || n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                .Select(n => string.Join(":", n.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")))).Where(m => m.Length == 17).Distinct().Take(10).ToArray();

            // Hash of the running executable's file, sent so the server can compare builds.
            using (var sha = SHA256.Create())
            using (var f = File.OpenRead(Application.ExecutablePath))
                exeHash = Hex(sha.ComputeHash(f));

            // Hardware details are optional: a collection failure sends an empty set.
            try { SpecsInfo = Specs.Collect(); }
            catch (Exception) { SpecsInfo = new Dictionary<string, object>(); }
            SpecsInfo["pc"] = Environment.MachineName;
            device = new Dictionary<string, object> {
                { "hwid", hwid }, { "parts", parts }, { "pcName", Environment.MachineName }, { "winUser", Environment.UserName },
                { "macs", macs },
                { "os", Wmi("Win32_OperatingSystem", "Caption", null) + " " + Environment.OSVersion.Version },
                { "version", Version }, { "exeHash", exeHash }, { "specs", SpecsInfo }
            };
        }

        /// <summary>
        /// One tick per second plus scan time: processes every 3 ticks, windows 6, game 10 with
        /// memory checks every 30th, drivers 30, debugger 15 and kernel 60. Tick 0 runs all of
        /// them.
        /// </summary>
        void ScanLoop()
        {
            long tick = 0;
            while (running)
            {
                if (tick % 3 == 0) Safe(ScanProcesses);
                if (tick % 6 == 0) Safe(ScanWindows);
                if (tick % 10 == 0) Safe(() => ScanGame(tick % 30 == 0));
                if (tick % 30 == 0) Safe(ScanDrivers);
                if (tick % 15 == 0) Safe(CheckDebugger);
                if (tick % 60 == 0) Safe(CheckKernel);
                Thread.Sleep(1000);
                tick++;
            }
        }
        /// <summary>
        /// Exceptions are swallowed so one failing scanner cannot end the loop.
        /// </summary>
        static void Safe(Action action) { try { action(); } catch { } }

        /// <summary>
        /// Runs only when the server supplies the "kernel-unsigned" behavior rule.
        /// </summary>
        void CheckKernel()
        {
            var rule = Rule("kernel-unsigned");
            if (rule == null) return;
            var m = Deep.WeakKernel();
            if (m != null) Report(rule, m, rule.Label + ": " + m);
        }

        /// <summary>
        /// For each meta signature, the first file field that matches reports once and moves on to
        /// the next signature.
        /// </summary>
        void CheckMeta(List<Sig> metaSigs, string path, string what)
        {
            if (metaSigs.Count == 0) return;
            var facts = Deep.Facts(path);
            if (facts == null) return;
            foreach (var s in metaSigs)
                foreach (var kv in facts.Fields())
                    if (kv.Value.Length > 0 && s.Re.IsMatch(kv.Value)) { Report(s, what + " — " + kv.Key + ": " + kv.Value, s.Label + " (" + kv.Key + " del archivo, aunque se llame " + Path.GetFileName(path) + ")"); break; }
        }

        /// <summary>
        /// Deduplication and queueing share one lock, so two scans cannot queue the same key. A
        /// null label falls back to the signature's label, and a ban action captures evidence and
        /// wakes the heartbeat at once.
        /// </summary>
        void Report(Sig s, string target, string label)
        {
            var key = s.Kind + "|" + s.Pattern + "|" + target;
            lock (gate)
            {
                if (!reported.Add(key)) return;
                findings.Add(new Dictionary<string, object> { { "kind", s.Kind }, { "pattern", s.Pattern }, { "target", target }, { "label", label ?? s.Label }, { "action", s.Action } });
            }
            if (s.Action == "ban") { TakeEvidence(s, target, label ?? s.Label); beatNow.Set(); }
        }

        /// <summary>
        /// Together these limit evidence to two captures per instance, at least 60 seconds apart.
        /// </summary>
        DateTime nextShot = DateTime.MinValue; int shotsSent = 0;

        /// <summary>
        /// Captures on the calling thread and posts on a background thread after 2.5 s, trying up
        /// to three times, 4 s apart. It stops on any reply with an "ok" key or a rate-limit error.
        /// </summary>
        void TakeEvidence(Sig s, string target, string label)
        {
            if (token == null || shotsSent >= 2 || DateTime.UtcNow < nextShot) return;
            nextShot = DateTime.UtcNow.AddSeconds(60); shotsSent++;
            List<Shot> shots;
            try { shots = Evidence.CaptureAll(1920, 72); } catch { return; }
            if (shots.Count == 0) return;
            var body = Evidence.Payload(token, s.Kind, s.Pattern, target, label, shots);
            new Thread(() =>
            {
                Thread.Sleep(2500);
                for (int i = 0; i < 3; i++)
                {
                    try { var r = Post("/api/launcher/evidence", body, 90000); if (r.ContainsKey("ok") || (r.ContainsKey("error") && Str(r, "error").StartsWith("Demasiadas"))) break; }
                    catch { }
                    Thread.Sleep(4000);
                }
            }) { IsBackground = true, Name = "BradeZo.Evidence" }.Start();
        }

        /// <summary>
        /// Reads the current sigs field, so each call uses the latest loaded list.
        /// </summary>
        IEnumerable<Sig> Of(string kind) { return sigs.Where(s => s.Kind == kind); }

        /// <summary>
        /// Each process ID is examined once while it lives. Its name is matched both as "name.exe"
        /// in lowercase and as the raw name, then hash and meta rules run on its image path unless
        /// that is a system path.
        /// </summary>
        void ScanProcesses()
        {
            var procSigs = Of("process").ToList();
            var hashes = Of("hash").ToList();
            var metas = Of("meta").ToList();
            var alive = new HashSet<int>();
            foreach (var p in Process.GetProcesses())
            {
                using (p)
                {
                    alive.Add(p.Id);
                    // The ID is cached before the checks, so a process whose checks fail is not
                    // retried until it exits.
                    lock (procNames) { if (procNames.ContainsKey(p.Id)) continue; procNames[p.Id] = p.ProcessName; }
                    var exe = p.ProcessName.ToLowerInvariant() + ".exe";
                    foreach (var s in procSigs) if (s.Re.IsMatch(exe) || s.Re.IsMatch(p.ProcessName)) Report(s, exe, null);
                    if (hashes.Count == 0 && metas.Count == 0) continue;
                    var img = ImagePath(p.Id);
                    if (img == null || Deep.IsSystemPath(img)) continue;
                    if (hashes.Count > 0)
                    {
                        var h = FileHash(img);
                        foreach (var s in hashes) if (h == s.Pattern) Report(s, img, null);
                    }
                    CheckMeta(metas, img, img);
                }
            }
            // IDs of exited processes are removed so a reused ID is scanned again.
            lock (procNames) foreach (var id in procNames.Keys.Where(k => !alive.Contains(k)).ToList()) procNames.Remove(id);
            Mark("process");
        }

        /// <summary>
        /// Returns "" for missing files, files over 100 MiB (104857600 bytes) or any error;
        /// otherwise lowercase hex SHA-256, cached per path, size and write time.
        /// </summary>
        string FileHash(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists || fi.Length > 100L * 1048576L) return "";
                string key = path + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
                string h;
                if (hashCache.TryGetValue(key, out h)) return h;
                using (var sha = SHA256.Create())
                using (var f = File.OpenRead(path))
                    h = Hex(sha.ComputeHash(f));
                hashCache[key] = h;
                return h;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Checks titled top-level windows in lowercase against window rules, skipping this process
        /// and whitelisted owners. Owners come from the process cache, so windows of processes not
        /// yet cached are always checked and shown as "?".
        /// </summary>
        void ScanWindows()
        {
            var winSigs = Of("window").ToList();
            if (winSigs.Count == 0) return;
            int self = Process.GetCurrentProcess().Id;
            var sb = new StringBuilder(512);
            int seen = 0;
            Native.EnumWindows(delegate (IntPtr hWnd, IntPtr l)
            {
                int len = Native.GetWindowTextLength(hWnd);
                if (len == 0) return true;
                seen++;
                // One extra character of room for the terminating null that GetWindowText writes.
                sb.Clear(); sb.EnsureCapacity(len + 1);
                Native.GetWindowText(hWnd, sb, sb.Capacity);
                var title = sb.ToString();
                var low = title.ToLowerInvariant();
                uint pid;
                Native.GetWindowThreadProcessId(hWnd, out pid);
                if (pid == self) return true;
                string owner;
                lock (procNames) { procNames.TryGetValue((int)pid, out owner); }
                if (owner != null && WindowWhitelist.Contains(owner)) return true;
                foreach (var s in winSigs)
                    if (s.Re.IsMatch(low)) Report(s, title + " [" + (owner ?? "?") + ".exe]", null);
                return true;
            }, IntPtr.Zero);
            // Counts every titled window, including skipped ones.
            WindowsSeen = seen;
            Mark("window");
        }

        /// <summary>
        /// Examines every process whose name contains GameMarker: module names, temp or download
        /// paths, hashes and meta of non-system modules, then unsigned modules, write handles and
        /// overlays outside the game folder. Manual-map checks run only when deepMemory is set.
        /// </summary>
        void ScanGame(bool deepMemory)
        {
            var modSigs = Of("module").ToList();
            var metas = Of("meta").ToList();
            var hashes = Of("hash").ToList();
            var modRule = Rule("gta-module");
            var hdlRule = Rule("gta-handle");
            var mapRule = Rule("gta-manualmap");
            var ovlRule = Rule("overlay");
            bool any = false;
            foreach (var p in Process.GetProcesses())
            {
                using (p)
                {
                    if (p.ProcessName.IndexOf(GameMarker, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    var mods = Modules(p.Id);
                    any = true;
                    ModulesSeen = mods.Count;
                    // The game executable is found by file name among the modules, and its folder
                    // lets Deep.IsGamePath exempt files shipped with the game.
                    var gameExe = mods.FirstOrDefault(m => { var n = Path.GetFileName(m).ToLowerInvariant(); return n == "gta5.exe" || n == "gta5_enhanced.exe" || n == "playgtav.exe"; });
                    var gameDir = gameExe != null ? Path.GetDirectoryName(gameExe) + "\\" : null;
                    // Module 0 is the process's own executable, so it is left out of the checks.
                    var self = mods.Count > 0 ? mods[0] : null;
                    foreach (var m in mods)
                    {
                        if (m == self) continue;
                        var name = Path.GetFileName(m).ToLowerInvariant();
                        foreach (var s in modSigs) if (s.Re.IsMatch(name)) Report(s, m, null);
                        var lower = m.ToLowerInvariant();
                        // Modules from temp or download folders are reported under a built-in
                        // signature that does not depend on server rules.
                        if (lower.Contains("\\appdata\\local\\temp\\") || lower.Contains("\\downloads\\")) Report(TempDll, m, null);
                        if (Deep.IsSystemPath(m)) continue;
                        if (hashes.Count > 0) { var h = FileHash(m); foreach (var s in hashes) if (h == s.Pattern) Report(s, m, s.Label + " (DLL dentro de GTA)"); }
                        CheckMeta(metas, m, m + " (dentro de GTA)");
                        if (modRule != null && !Deep.IsGamePath(m, gameDir))
                        {
                            var facts = Deep.Facts(m);
                            if (facts != null && !facts.Signed) Report(modRule, m, modRule.Label + ": " + Path.GetFileName(m));
                        }
                    }
                    if (hdlRule != null)
                        foreach (var h in Deep.WriteHandlesTo(p.Id))
                        {
                            if (h.Path.Length == 0 || Deep.IsSystemPath(h.Path) || Deep.IsGamePath(h.Path, gameDir)) continue;
                            var facts = Deep.Facts(h.Path);
                            if (facts != null && !facts.Signed) Report(hdlRule, h.Path, string.Format("{0}: {1} (permisos 0x{2:x} sobre GTA)", hdlRule.Label, Path.GetFileName(h.Path), h.Access));
                        }
                    if (mapRule != null)
                    {
                        // The memory walk is costly, so it runs only on every third game scan,
                        // once every 30 ticks.
                        if (deepMemory)
                            foreach (var addr in Deep.ManualMappedImages(p.Id))
                                Report(mapRule, "GTA+0x" + addr.ToString("x"), mapRule.Label + " (dirección 0x" + addr.ToString("x") + ")");
                    }
                    if (ovlRule != null)
                        foreach (var o in Deep.OverlaysOver(p.Id))
                        {
                            if (o.Path.Length == 0 || Deep.IsSystemPath(o.Path) || Deep.IsGamePath(o.Path, gameDir)) continue;
                            var facts = Deep.Facts(o.Path);
                            if (facts == null || facts.Signed) continue;
                            Report(ovlRule, o.Path, string.Format("{0}: {1} «{2}» tapa el {3} % del juego", ovlRule.Label, Path.GetFileName(o.Path), o.Title.Length > 0 ? o.Title : o.Class, o.Coverage));
                        }
                }
            }
            // Reflects only the latest pass; without a matching process the module count also
            // resets.
            GameRunning = any;
            if (!any) ModulesSeen = 0;
            Mark("game");
        }

        /// <summary>
        /// Behavior checks are switched on by a "behavior" signature whose pattern is the check id;
        /// null disables the check.
        /// </summary>
        Sig Rule(string id)
        {
            return sigs.FirstOrDefault(s => s.Kind == "behavior" && s.Pattern == id);
        }

        /// <summary>
        /// Built-in signature with no compiled Re, used only through Report.
        /// </summary>
        static readonly Sig TempDll = new Sig { Kind = "module", Pattern = "<temp/descargas>", Action = "flag", Label = "DLL cargada en GTA desde carpeta temporal o de descargas" };

        /// <summary>
        /// Matched as a case-insensitive substring of process names.
        /// </summary>
        internal static string GameMarker = "GTAProcess";
        static readonly Sig DebugSig = new Sig { Kind = "integrity", Pattern = "debugger", Action = "flag", Label = "Depurador adjunto al launcher (posible manipulación)" };

        /// <summary>
        /// Returns early when no driver, meta or hash rules exist. The driver count is clipped to
        /// the array, so a reported need of 16384 bytes with 8-byte pointers gives 2048 entries.
        /// </summary>
        void ScanDrivers()
        {
            var drvSigs = Of("driver").ToList();
            var metas = Of("meta").ToList();
            var hashes = Of("hash").ToList();
            if (drvSigs.Count == 0 && metas.Count == 0 && hashes.Count == 0) return;
            var drivers = new IntPtr[2048];
            uint needed;
            if (!Native.EnumDeviceDrivers(drivers, (uint)(drivers.Length * IntPtr.Size), out needed)) return;
            int count = (int)Math.Min((uint)(needed / IntPtr.Size), (uint)drivers.Length);
            var name = new StringBuilder(260);
            for (int i = 0; i < count; i++)
            {
                name.Clear();
                // Drivers whose base name cannot be read are skipped.
                if (Native.GetDeviceDriverBaseName(drivers[i], name, 260) == 0) continue;
                var file = name.ToString().ToLowerInvariant();
                foreach (var s in drvSigs) if (s.Re.IsMatch(file)) Report(s, file, null);
                if (metas.Count == 0 && hashes.Count == 0) continue;
                var path = Deep.DriverPath(drivers[i]);
                if (path == null || !File.Exists(path)) continue;
                if (hashes.Count > 0) { var h = FileHash(path); foreach (var s in hashes) if (h == s.Pattern) Report(s, path, s.Label + " (driver de kernel)"); }
                CheckMeta(metas, path, path + " (driver)");
            }
            DriversSeen = count;
            Mark("driver");
        }

        /// <summary>
        /// Any of the three debugger checks reports under a fixed target, so deduplication keeps it
        /// to one finding per signature load.
        /// </summary>
        void CheckDebugger()
        {
            // Heurística: el launcher normal no tiene depurador adjunto.
            bool remote = false;
            Native.CheckRemoteDebuggerPresent(Process.GetCurrentProcess().Handle, ref remote);
            if (Debugger.IsAttached || Native.IsDebuggerPresent() || remote)
                Report(DebugSig, "BradeZo.exe", null);
            Mark("integrity");
        }

        /// <summary>
        /// Returns null when the process cannot be opened or its path not queried; the handle is
        /// closed in every case.
        /// </summary>
        static string ImagePath(int pid)
        {
            var h = Native.OpenProcess(0x1000, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                var sb = new StringBuilder(1024);
                int size = sb.Capacity;
                return Native.QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString() : null;
            }
            finally { Native.CloseHandle(h); }
        }

        /// <summary>
        /// Returns an empty list when the process cannot be opened or enumerated, and reads at most
        /// 1024 module paths.
        /// </summary>
        static List<string> Modules(int pid)
        {
            var list = new List<string>();
            var h = Native.OpenProcess(0x0410, false, pid);
            if (h == IntPtr.Zero) return list;
            try
            {
                var mods = new IntPtr[1024];
                uint needed;
                if (!Native.EnumProcessModulesEx(h, mods, (uint)(mods.Length * IntPtr.Size), out needed, 3)) return list;
                var sb = new StringBuilder(1024);
                for (int i = 0; i < Math.Min(needed / IntPtr.Size, mods.Length); i++)
                {
                    sb.Clear();
                    if (Native.GetModuleFileNameEx(h, mods[i], sb, 1024) > 0) list.Add(sb.ToString());
                }
            }
            finally { Native.CloseHandle(h); }
            return list;
        }

        /// <summary>
        /// Kills every process whose name starts with a fixed prefix, ignoring any that cannot be
        /// killed.
        /// </summary>
        public static void KillGame()
        {
            foreach (var p in Process.GetProcesses())
                using (p)
                    if (p.ProcessName.StartsWith("FiveM", StringComparison.OrdinalIgnoreCase))
                    { try { p.Kill(); } catch { } }
        }

        /// <summary>
        /// Missing or null values become "", so callers can test Length without null checks.
        /// </summary>
        static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            return d.TryGetValue(k, out v) && v != null ? v.ToString() : "";
        }

        /// <summary>
        /// Posts JSON to the server. An error status with a body is parsed like a success so
        /// callers can read "ok" and "error", and a failure with no response rethrows. A body that
        /// is not a JSON object throws.
        /// </summary>
        Dictionary<string, object> Post(string path, object body, int timeoutMs)
        {
            var req = (HttpWebRequest)WebRequest.Create(Config.ServerUrl.TrimEnd('/') + path);
            req.Method = "POST"; req.ContentType = "application/json"; req.UserAgent = "BradeZo/" + Version;
            req.Timeout = req.ReadWriteTimeout = timeoutMs; req.Proxy = null;
            var data = Encoding.UTF8.GetBytes(json.Serialize(body));
            using (var st = req.GetRequestStream()) st.Write(data, 0, data.Length);
            HttpWebResponse res;
            try { res = (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex) { res = ex.Response as HttpWebResponse; if (res == null) throw; }
            using (res) using (var r = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
            {
                var o = json.DeserializeObject(r.ReadToEnd()) as Dictionary<string, object>;
                if (o == null) throw new Exception("Respuesta inválida");
                return o;
            }
        }
    }
}
