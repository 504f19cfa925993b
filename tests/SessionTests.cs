using System;
using System.IO;
using System.Linq;
using BradeZo;
using Xunit;

namespace BradeZo.Tests
{
    /// <summary>Guard against the stand-in guard server, as MainForm runs it.</summary>
    public class SessionTests
    {
        [Fact]
        public void RuleHitIsReportedWithEvidenceAndAServerBanEndsTheSession()
        {
            // The ban rule comes last, so the other rules have been tried before it wakes the beat.
            using (var s = new Stand(Stand.Rule("process", "ajche.t*", "flag"), Stand.Rule("process", "cheat*", "flag"), Stand.Rule("process", "AJCHEAT*.EXE", "ban")))
            {
                var game = s.Spawn("FiveM_test");
                s.Spawn("ajcheat_test");
                var guard = new Guard();
                guard.Start();
                try
                {
                    Assert.True(Stand.WaitFor(() => guard.State == GuardState.Active, 30), "hello → Active");
                    Assert.Equal(3, guard.Rules);
                    Assert.True(Stand.WaitFor(() => s.Server.Evidence.Count > 0 && s.Server.Findings.Count > 0, 30), "finding and evidence posted");
                    var ev = s.Server.Evidence[0];
                    Assert.Equal("ajcheat*.exe", ev["pattern"]);
                    Assert.NotEmpty((object[])ev["shots"]);
                    lock (s.Server.Findings)
                    {
                        // Only the glob that matches the whole name, whatever its case, fired: a dot is literal and
                        // the pattern is anchored at the start.
                        Assert.Equal(new[] { "ajcheat*.exe|ajcheat_test.exe|ban" }, s.Server.Findings.Select(f => f["pattern"] + "|" + f["target"] + "|" + f["action"]).ToArray());
                    }
                    Assert.Equal(1, guard.Alerts);

                    File.WriteAllText(Path.Combine(s.Dir, "bans.txt"), guard.DeviceId + " trampas detectadas\n");
                    Assert.True(Stand.WaitFor(() => guard.State == GuardState.Banned, 30), "banned on the beat");
                    Assert.True(Stand.WaitFor(() => game.HasExited, 10), "the game is killed");
                    Assert.False(guard.CanConnect);
                }
                finally { guard.Stop(); }
            }
        }

        [Fact]
        public void BannedDeviceIsRefusedAtHello()
        {
            using (var s = new Stand())
            {
                var probe = new Guard();
                probe.Start();
                string reason = null;
                var guard = new Guard();
                guard.StateChanged += (st, m) => { if (st == GuardState.Banned) reason = m; };
                try
                {
                    Assert.True(Stand.WaitFor(() => probe.DeviceId.Length > 0, 30));
                    probe.Stop();
                    File.WriteAllText(Path.Combine(s.Dir, "bans.txt"), probe.DeviceId + " multicuenta\n");
                    guard.Start();
                    Assert.True(Stand.WaitFor(() => guard.State == GuardState.Banned, 30));
                    Assert.Contains("baneado: multicuenta", reason);
                    Assert.Equal(0, s.Server.Online);
                }
                finally { probe.Stop(); guard.Stop(); }
            }
        }

        [Fact]
        public void LostSessionSaysHelloAgainAndAnUnreachableServerShowsReconnectingAndKeepsFindings()
        {
            var guard = new Guard();
            try
            {
                using (var s = new Stand(Stand.Rule("process", "lost*", "flag")))
                {
                    guard.Start();
                    Assert.True(Stand.WaitFor(() => guard.State == GuardState.Active, 30));
                    s.Server.Stop();
                    // A finding made while the server is away, from a process that ends before it is back.
                    var p = s.Spawn("lost_test");
                    Assert.True(Stand.WaitFor(() => guard.Alerts == 1, 30), "finding queued");
                    // Two failed beats in a row show Reconnecting.
                    Assert.True(Stand.WaitFor(() => guard.State == GuardState.Reconnecting, 30), "reconnecting");
                    p.Kill();
                }
                using (var s = new Stand(Stand.Rule("process", "lost*", "flag")))
                {
                    // The new server knows no token: its "session" answer makes the guard say hello again.
                    Assert.True(Stand.WaitFor(() => s.Server.Online == 1 && guard.State == GuardState.Active, 30), "new session");
                    // The findings of the failed beats are sent once the server is back.
                    Assert.True(Stand.WaitFor(() => s.Server.Findings.Count == 1, 20), "queued finding sent");
                    // The beat goes on to declare the identities to the new session.
                    Assert.True(Stand.WaitFor(() => s.Server.Identities.Count == 1, 10), "identities");
                }
            }
            finally { guard.Stop(); }
        }

        [Fact]
        public void BrowserLoginLinksTheAccountAndLogoutUnlinksIt()
        {
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Stand.Root, "stubs", "path") + ":" + Environment.GetEnvironmentVariable("PATH"));
            using (var s = new Stand())
            {
                var guard = new Guard();
                try
                {
                    Assert.Equal("AJ Guard aún no ha conectado con el servidor.", guard.BeginLogin());
                    guard.Start();
                    Assert.True(Stand.WaitFor(() => guard.State == GuardState.Active, 30));
                    Assert.True(guard.Auth.Required);
                    Assert.False(guard.CanConnect);
                    Assert.True(Stand.WaitFor(() => guard.WatchConnected, 10), "watch stream");

                    Assert.Equal("", guard.BeginLogin());
                    Assert.True(guard.LoginInProgress || guard.Auth.LoggedIn);
                    // explorer.exe's stand-in opens the page, the server pushes 'A' and the guard polls the account.
                    Assert.True(Stand.WaitFor(() => guard.Auth.LoggedIn, 20), "linked");
                    Assert.False(guard.LoginInProgress);
                    Assert.True(guard.CanConnect);
                    Assert.Equal("Jugador de prueba", guard.Auth.UserName);
                    Assert.True(Stand.WaitFor(() => Account.Load().Length == 64, 10), "account token saved");

                    guard.Logout();
                    Assert.Equal("", Account.Load());
                    Assert.True(Stand.WaitFor(() => !guard.Auth.LoggedIn, 10));
                    Assert.False(guard.CanConnect);
                }
                finally { guard.Stop(); }
            }
        }
    }
}
