/*
 * Builds a borderless window with its own title bar, three switchable views (state, account, PC
 * specs) and a tray icon, all driven by a Guard the form owns. Guard's StateChanged and Updated
 * events go through Ui, which posts RefreshView onto the UI thread, and a one-second timer calls
 * RefreshView too, so the view labels and button states are always recomputed from Guard's
 * properties rather than patched one by one. The account buttons call Guard and leave the result
 * to the next refresh. Closing the window only hides it; the tray's exit item stops the timer and
 * the guard and ends the application.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BradeZo
{
    /// <summary>
    /// The launcher's window and tray icon: starts the guard and shows what it exposes.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// The shared palette: Back sits behind the views and nav, PanelBack behind the title bar,
        /// avatar and window buttons, and Muted colours secondary text and the Ghost border.
        /// </summary>
        static readonly Color Back = Color.FromArgb(24, 26, 32), PanelBack = Color.FromArgb(34, 37, 46), Fore = Color.FromArgb(230, 232, 238), Muted = Color.FromArgb(150, 155, 170);

        /// <summary>
        /// Started at the end of the constructor and stopped only in Exit.
        /// </summary>
        readonly Guard guard = new Guard();
        readonly NotifyIcon tray;
        readonly Label state, message, server, counters, device, userName, role, authMessage, specs;
        readonly PictureBox avatar = new PictureBox { Size = new Size(64, 64), Location = new Point(20, 20), SizeMode = PictureBoxSizeMode.Zoom, BackColor = PanelBack };
        readonly Button connect, login, recheck, logout, userChip;
        readonly Panel[] views;
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread; the once-a-second poll keeps
        /// counters and the last scan time current even when Guard raises no event.
        /// </summary>
        readonly Timer refresh = new Timer { Interval = 1000 };
        /// <summary>
        /// The last StateChanged text, kept because RefreshView has no other source for the message
        /// label.
        /// </summary>
        string lastMessage = "";
        /// <summary>
        /// Set only by Exit, so that OnFormClosing lets the close through instead of hiding.
        /// </summary>
        bool exiting;
        /// <summary>
        /// The cursor position inside the title bar at MouseDown, used as the offset while
        /// dragging.
        /// </summary>
        Point drag;

        public MainForm()
        {
            Text = "AJ Guard";
            Icon = SystemIcons.Shield;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(720, 440);
            BackColor = Back; ForeColor = Fore;
            Font = new Font(FontFamily.GenericSansSerif, 9f);

            // Title bar with the window's own minimise and close; dragging it moves the window.
            var bar = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = PanelBack };
            bar.Controls.Add(NewLabel("AJ Guard " + Guard.Version, 12, 9, true));
            bar.Controls.Add(NewButton("×", Skin.Win, (s, e) => Close(), 684, 2, 34, 32));
            bar.Controls.Add(NewButton("_", Skin.Win, (s, e) => WindowState = FormWindowState.Minimized, 648, 2, 34, 32));
            bar.MouseDown += (s, e) => drag = e.Location;
            // The bar moves with the form, so e stays relative to the grabbed point: pressed at
            // (100,10), a move to (130,15) shifts the window by (30,5).
            bar.MouseMove += (s, e) => { if (e.Button == MouseButtons.Left) Location = new Point(Location.X + e.X - drag.X, Location.Y + e.Y - drag.Y); };

            var nav = new Panel { Location = new Point(0, 36), Size = new Size(720, 40), BackColor = Back };
            // All three views share one location and start hidden; ShowView makes one visible, and
            // the order matches the nav names: 0 Estado, 1 Cuenta, 2 Equipo.
            views = new[] { NewView(), NewView(), NewView() };
            string[] names = { "Estado", "Cuenta", "Equipo" };
            // v copies i because a for loop variable is shared by every lambda, which would
            // otherwise all see 3 and call ShowView(3), hiding every view. Buttons land at x 12,
            // 116 and 220.
            for (int i = 0; i < names.Length; i++) { int v = i; nav.Controls.Add(NewButton(names[i], Skin.Nav, (s, e) => ShowView(v), 12 + i * 104, 4, 100, 32)); }
            userChip = NewButton("Iniciar sesión", Skin.User, (s, e) => ShowView(1), 508, 4, 200, 32);
            nav.Controls.Add(userChip);

            // Estado: the guard's state, the server and the scan counters.
            var home = views[0];
            home.Controls.Add(state = NewLabel("", 20, 16, true)); state.Name = "state"; state.Font = new Font(Font.FontFamily, 16f, FontStyle.Bold);
            home.Controls.Add(message = NewLabel("", 20, 52, false));
            home.Controls.Add(server = NewLabel("", 20, 84, false));
            home.Controls.Add(counters = NewLabel("", 20, 116, false));
            home.Controls.Add(device = NewLabel("", 20, 236, false)); device.ForeColor = Muted;
            // guard.Connect is handed to Process.Start as a target; a failure shows a warning
            // instead of throwing.
            home.Controls.Add(connect = NewButton("Conectar al servidor", Skin.Primary, (s, e) => Open(guard.Connect, "el juego"), 20, 290, 200, 40));
            home.Controls.Add(NewButton("Discord", Skin.Discord, (s, e) => OpenDiscord(), 232, 290, 140, 40));

            // Cuenta: the linked account and its buttons.
            var acc = views[1];
            acc.Controls.Add(avatar);
            acc.Controls.Add(userName = NewLabel("", 100, 24, true));
            acc.Controls.Add(role = NewLabel("", 100, 50, false)); role.ForeColor = Muted;
            acc.Controls.Add(authMessage = NewLabel("", 20, 100, false));
            // BeginLogin returns a message, and only a non-empty one is shown; the login's
            // progress appears through later refreshes.
            acc.Controls.Add(login = NewButton("Iniciar sesión con Discord", Skin.Discord, (s, e) => { var m = guard.BeginLogin(); if (m.Length > 0) MessageBox.Show(this, m, "AJ Guard"); }, 20, 150, 220, 40));
            acc.Controls.Add(recheck = NewButton("Volver a comprobar", Skin.Ghost, (s, e) => guard.Recheck(), 252, 150, 170, 40));
            acc.Controls.Add(logout = NewButton("Cerrar sesión", Skin.Danger, (s, e) => guard.Logout(), 434, 150, 150, 40));
            acc.Controls.Add(NewButton("¿Sin cuenta? Únete a nuestro Discord", Skin.Link, (s, e) => OpenDiscord(), 20, 210, 280, 30));

            // Equipo: the PC's specs.
            views[2].Controls.Add(specs = NewLabel("", 20, 16, false));

            Controls.AddRange(views);
            Controls.Add(nav);
            Controls.Add(bar);
            // Needed because every view is created hidden.
            ShowView(0);

            var menu = new ContextMenu();
            menu.MenuItems.Add("Abrir AJ Guard", (s, e) => Reopen());
            menu.MenuItems.Add("Salir", (s, e) => Exit());
            // Visible from the start, so the app stays reachable once the window is hidden.
            tray = new NotifyIcon { Icon = SystemIcons.Shield, Text = "AJ Guard", ContextMenu = menu, Visible = true };
            tray.DoubleClick += (s, e) => Reopen();

            // Guard raises its events on its own threads; they are marshalled to this one.
            guard.StateChanged += (s, m) => Ui(() => { lastMessage = m; RefreshView(); });
            guard.Updated += () => Ui(RefreshView);
            refresh.Tick += (s, e) => RefreshView();
            // The first refresh runs before the guard starts, so the labels have text before the
            // first event or tick.
            RefreshView();
            guard.Start();
            refresh.Start();
        }

        /// <summary>
        /// Fills the area under the 36-pixel bar and the 40-pixel nav: top 76, height 440 − 76 =
        /// 364.
        /// </summary>
        Panel NewView() { return new Panel { Location = new Point(0, 76), Size = new Size(720, 364), BackColor = Back, Visible = false }; }

        /// <summary>
        /// An index outside 0 to 2 leaves every view hidden.
        /// </summary>
        void ShowView(int v) { for (int i = 0; i < views.Length; i++) views[i].Visible = i == v; }

        static Label NewLabel(string text, int x, int y, bool bold)
        {
            // A maximum width of 680 with height 0 makes long text wrap while the height grows; a
            // null Font lets non-bold labels take the parent's font.
            return new Label { Text = text, Location = new Point(x, y), AutoSize = true, MaximumSize = new Size(680, 0), BackColor = Color.Transparent, Font = bold ? new Font(FontFamily.GenericSansSerif, 10f, FontStyle.Bold) : null };
        }

        static Button NewButton(string text, Skin skin, EventHandler click, int x, int y, int w, int h)
        {
            // Window buttons are left out of the tab order.
            var b = new Button { Text = text, Location = new Point(x, y), Size = new Size(w, h), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, ForeColor = Color.White, TabStop = skin != Skin.Win };
            b.FlatAppearance.BorderSize = skin == Skin.Ghost ? 1 : 0;
            switch (skin)
            {
                case Skin.Primary: b.BackColor = Color.FromArgb(46, 160, 67); break;
                case Skin.Discord: b.BackColor = Color.FromArgb(88, 101, 242); break;
                case Skin.Ghost: b.BackColor = Back; b.FlatAppearance.BorderColor = Muted; break;
                case Skin.Danger: b.BackColor = Color.FromArgb(200, 55, 55); break;
                case Skin.Nav: b.BackColor = Back; b.ForeColor = Fore; break;
                case Skin.Win: b.BackColor = PanelBack; b.ForeColor = Muted; break;
                case Skin.User: b.BackColor = PanelBack; b.TextAlign = ContentAlignment.MiddleRight; break;
                case Skin.Link: b.BackColor = Back; b.ForeColor = Color.FromArgb(100, 160, 255); b.Font = new Font(FontFamily.GenericSansSerif, 9f, FontStyle.Underline); break;
            }
            b.Click += click;
            return b;
        }

        void Ui(Action a)
        {
            // BeginInvoke needs a live handle, so events before the handle exists or after
            // disposal are dropped; the exception from a handle destroyed between the check and
            // the call is swallowed so the guard's thread goes on.
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); } catch (InvalidOperationException) { }
        }

        void RefreshView()
        {
            var st = guard.State;
            // Indexed by the numeric GuardState, so this order must follow the enum's, and a value
            // of 5 or more would throw.
            string[] titles = { "Iniciando…", "Protegido", "Reconectando…", "Error", "Baneado" };
            state.Text = titles[(int)st];
            // Green for Active, red for Banned or Error, amber for every other state.
            state.ForeColor = st == GuardState.Active ? Color.FromArgb(46, 200, 90) : st == GuardState.Banned || st == GuardState.Error ? Color.FromArgb(230, 80, 80) : Color.FromArgb(230, 180, 60);
            message.Text = lastMessage;
            // A null ServerOnline means the server has not been checked yet.
            server.Text = "Servidor: " + (guard.ServerOnline == null ? "comprobando…" : guard.ServerOnline.Value ? "en línea · " + guard.PlayersOnline + " jugadores" : "fuera de línea")
                + (guard.InGame ? " · estás dentro" : "") + " · canal en vivo " + (guard.WatchConnected ? "conectado" : "desconectado");
            DateTime last;
            // The lock guards the dictionary against Guard's threads; the latest of its times is
            // shown, and an empty dictionary gives MinValue, shown as a dash.
            lock (guard.LastScan) last = guard.LastScan.Count > 0 ? guard.LastScan.Values.Max() : DateTime.MinValue;
            counters.Text = "Procesos vigilados: " + guard.Watched + " · Reglas: " + guard.Rules + " · Alertas: " + guard.Alerts
                + "\nVentanas: " + guard.WindowsSeen + " · Módulos: " + guard.ModulesSeen + " · Controladores: " + guard.DriversSeen
                + "\nJuego " + (guard.GameRunning ? "en ejecución" : "cerrado") + " · Último escaneo: " + (last == DateTime.MinValue ? "—" : last.ToLocalTime().ToString("HH:mm:ss"));
            device.Text = "Equipo " + guard.DeviceId + " · versión " + Guard.Version;
            // Whether connecting is allowed is decided by Guard; the button only mirrors it.
            connect.Enabled = guard.CanConnect;

            var a = guard.Auth;
            // UserName "X" with UserTag "y" shows "X (@y)"; an empty tag shows the name alone.
            userName.Text = a.LoggedIn ? a.UserName + (a.UserTag.Length > 0 ? " (@" + a.UserTag + ")" : "") : "Sin cuenta vinculada";
            role.Text = a.LoggedIn ? a.Role : (a.Required ? "Se requiere una cuenta para conectar" : "");
            authMessage.Text = a.Message;
            avatar.Image = guard.Avatar;
            userChip.Text = a.LoggedIn ? a.UserName : "Iniciar sesión";
            // Disabled while a login is pending, so a second browser login cannot be started.
            login.Enabled = !a.LoggedIn && a.Available && !guard.LoginInProgress;
            // Recheck and logout only make sense for a linked account.
            recheck.Enabled = logout.Enabled = a.LoggedIn;

            // One line per entry; a collection value that is not a string (strings are also
            // IEnumerable) is joined with ", ", each item through Describe.
            specs.Text = string.Join("\n", guard.SpecsInfo.ToArray().Select(kv => kv.Key + ": " + (kv.Value is IEnumerable && !(kv.Value is string) ? string.Join(", ", ((IEnumerable)kv.Value).Cast<object>().Select(Describe)) : Describe(kv.Value))));
            tray.Text = "AJ Guard · " + titles[(int)st];
        }

        static string Describe(object v)
        {
            var d = v as Dictionary<string, object>;
            // A dictionary gives its non-empty values in order joined by spaces, so
            // {"a":"CPU","b":"","c":8} gives "CPU 8"; anything else goes through Convert.ToString.
            return d == null ? Convert.ToString(v) : string.Join(" ", d.Values.Where(x => Convert.ToString(x).Length > 0));
        }

        void Open(string target, string what)
        {
            // No game or browser may be installed: a failed start is told, never a crash.
            try { Process.Start(target); }
            catch (Exception) { MessageBox.Show(this, "No se pudo abrir " + what + ".", "AJ Guard", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// An invite sent by the server wins over the one in Config.
        /// </summary>
        void OpenDiscord() { Open(string.IsNullOrEmpty(guard.DiscordInvite) ? Config.DiscordInvite : guard.DiscordInvite, "Discord"); }

        /// <summary>
        /// Show alone would leave a minimised window minimised, so the state is reset to Normal.
        /// </summary>
        void Reopen() { Show(); WindowState = FormWindowState.Normal; Activate(); }

        void Exit()
        {
            exiting = true;
            refresh.Stop();
            guard.Stop();
            // Hidden before exiting so the tray icon does not linger.
            tray.Visible = false;
            Application.Exit();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing the window only hides it to the tray; the tray menu exits.
            if (!exiting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); return; }
            base.OnFormClosing(e);
        }
    }
}
