using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using BradeZo;
using Stubs;
using Xunit;

namespace BradeZo.Tests
{
    public class RulesTests
    {
        [Fact]
        public void IsNewerComparesNumericPartsAndRefusesBadInput()
        {
            // Parts compare as numbers, so 10 beats 9 here where a plain text comparison would
            // not.
            Assert.True(Updater.IsNewer("1.10.0", "1.9.9"));
            // Versions whose parts are equal, 2.1 and 2.1.0, do not count as newer.
            Assert.False(Updater.IsNewer("2.1", "2.1.0"));
            Assert.False(Updater.IsNewer("1.5.0", "1.6.0"));
            // A part that is not a number, or a null version, gives false instead of an exception.
            Assert.False(Updater.IsNewer("1.x", "1.0"));
            Assert.False(Updater.IsNewer(null, "1.0"));
        }

        [Fact]
        public void SignedUpdateIsQueriedDownloadedStagedSwappedAndReverted()
        {
            using (var s = new Stand())
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                // The package bytes are this build's own assembly file.
                var package = File.ReadAllBytes(typeof(Guard).Assembly.Location);   // AJ Guard 1.6.0
                Directory.CreateDirectory(Path.Combine(s.Dir, "update"));
                File.WriteAllBytes(Path.Combine(s.Dir, "update", "BradeZo.exe"), package);
                // The package is signed over SHA-256 with a freshly made key rather than the
                // pinned Config.UpdateKey, so Stage can be shown both refusing and accepting the
                // same bytes.
                var sig = Convert.ToBase64String(rsa.SignData(package, new SHA256CryptoServiceProvider()));
                File.WriteAllText(Path.Combine(s.Dir, "update", "manifest.json"), new JavaScriptSerializer().Serialize(new { version = "1.6.0", file = "BradeZo.exe", sig, notes = "prueba" }));

                // No update is offered when the served version equals the running one.
                Assert.Null(Updater.Query(Config.ServerUrl, "1.6.0", "test", 6000));
                Assert.Null(Updater.Query(Config.ServerUrl, "1.7.0", "test", 6000));   // no downgrade
                // The trailing slash on the server URL must not change the download path that
                // comes back.
                var u = Updater.Query(Config.ServerUrl + "/", "1.5.0", "test", 6000);
                Assert.Equal("/download/update/BradeZo.exe", u.Path);
                var bytes = Updater.Download(Config.ServerUrl, u, "test", null);
                Assert.Equal(package, bytes);

                var self = Path.Combine(s.Dir, "BradeZo.exe");
                // This text stands in for the running build, so the checks below can tell which
                // file ended up where.
                File.WriteAllText(self, "running build");
                // The pinned key refuses a package signed by another key, and so does a changed byte.
                Assert.Contains("Firma", Assert.Throws<Exception>(() => Updater.Stage(self, bytes, u, Config.UpdateKey)).Message);
                // Flipping one bit is checked with the matching key, so the error comes from the
                // hash and not from the key.
                var bad = (byte[])bytes.Clone(); bad[100] ^= 1;
                Assert.Contains("SHA-256", Assert.Throws<Exception>(() => Updater.Stage(self, bad, u, rsa.ToXmlString(false))).Message);
                // Neither refusal leaves a staged .new file behind.
                Assert.False(File.Exists(self + ".new"));

                // Stage returns the staged file; Swap installs it and keeps the previous build as
                // .old, which Revert puts back.
                var staged = Updater.Stage(self, bytes, u, rsa.ToXmlString(false));
                Updater.Swap(self, staged);
                Assert.Equal(package, File.ReadAllBytes(self));
                Assert.Equal("running build", File.ReadAllText(self + ".old"));
                Updater.Revert(self);
                Assert.Equal("running build", File.ReadAllText(self));

                // Empty leftovers are enough for CleanupOld to remove both names.
                File.WriteAllText(self + ".old", ""); File.WriteAllText(self + ".new", "");
                Updater.CleanupOld(self);
                Assert.False(File.Exists(self + ".old") || File.Exists(self + ".new"));
            }
        }

        [Fact]
        public void OverlayCoverageNeedsAClickThroughTopmostLayerOverMostOfTheGame()
        {
            // These are the Win32 extended window styles layered (0x80000), click-through (0x20)
            // and topmost (0x8).
            const long overlay = 0x80000 | 0x20 | 0x8;
            // The game is 1000x800 = 800000 pixels and the overlay 1000x500 = 500000, so 62.5%,
            // returned as 62.
            Assert.Equal(62, Deep.OverlayCoverage(0, 0, 1000, 800, 0, 0, 1000, 500, overlay));
            // Without the click-through bit the window is not counted as an overlay.
            Assert.Equal(-1, Deep.OverlayCoverage(0, 0, 1000, 800, 0, 0, 1000, 500, 0x80000 | 0x8));
            // Covering exactly half the game, 400000 of 800000 pixels, is not enough.
            Assert.Equal(-1, Deep.OverlayCoverage(0, 0, 1000, 800, 0, 0, 500, 800, overlay));
            Assert.Equal(-1, Deep.OverlayCoverage(0, 0, 1000, 800, 2000, 0, 3000, 800, overlay));
        }

        [Fact]
        public void AccountTokenIsSavedLoadedAndCleared()
        {
            // Account.Folder is static, so the test points it at a fresh folder before any load or
            // save.
            Account.Folder = Path.Combine(Path.GetTempPath(), "bradezo-acc-" + Guid.NewGuid().ToString("n"));
            // The 64 characters are all hex digits, and Save accepts them where it refuses the
            // free text below.
            var token = new string('a', 60) + "0f12";
            // With no file yet, Load gives an empty string.
            Assert.Equal("", Account.Load());
            Assert.True(Account.Save(token));
            Assert.False(Account.Save("NOT-A-TOKEN"));
            Assert.Equal(token, Account.Load());
            // The stored text differs from the token, so the file does not hold the token as plain
            // text.
            Assert.NotEqual(token, File.ReadAllText(Path.Combine(Account.Folder, "cuenta.dat")));
            File.WriteAllText(Path.Combine(Account.Folder, "cuenta.dat"), token);   // not protected: unreadable
            Assert.Equal("", Account.Load());
            Account.Clear();
            Assert.False(File.Exists(Path.Combine(Account.Folder, "cuenta.dat")));
        }

        [Fact]
        public void SpecsDescribeThePcAndNameAVirtualMachine()
        {
            var specs = Specs.Collect();
            // The single 1280x800 monitor matches the display the tests run on.
            Assert.Equal(new[] { "1280x800" }, (string[])specs["monitors"]);
            Assert.True(specs.ContainsKey("vm"));
            // A known vendor in the first argument is enough to name the machine, while an
            // ordinary vendor, model and graphics string give an empty hint.
            Assert.Equal("virtualbox", Specs.VmHint("innotek GmbH", "", "", ""));
            Assert.Equal("", Specs.VmHint("Dell Inc.", "OptiPlex", "", "Intel UHD"));
        }

        [Fact]
        public void DiscordIdentityComesFromTheRunningClient()
        {
            var user = new Dictionary<string, object> { { "id", "300000000000000003" }, { "username", "ana" }, { "name", "Ana" }, { "avatar", "" } };
            var discord = new DiscordClient(user);
            discord.Start();
            try
            {
                // With a non-empty first argument the identity carries the id reported by the
                // running client, and with an empty one there is no discord key.
                Assert.Equal("300000000000000003", Identity.Collect("100000000000000001")["discord"]);
                Assert.False(Identity.Collect("").ContainsKey("discord"));
            }
            finally { discord.Stop(); }
            Assert.False(Identity.Collect("100000000000000001").ContainsKey("discord"));
        }

        [Fact]
        public void EvidenceCapturesEachScreenAsJpegAndCarriesTheFinding()
        {
            var shots = Evidence.CaptureAll(640, 72);
            var shot = Assert.Single(shots);
            Assert.True(shot.Primary);
            Assert.Equal(640, shot.W);
            // Capturing at width 640 keeps the 1280x800 screen's proportions, giving a height of
            // 400.
            Assert.Equal(400, shot.H);
            using (var img = Image.FromStream(new MemoryStream(shot.Jpg)))
                Assert.Equal(new Size(640, 400), img.Size);

            var body = Evidence.Payload("tok", "process", "ajcheat*.exe", "ajcheat.exe", "Trampas", shots);
            // The serializing side lifts MaxJsonLength because the base64 JPEG can exceed the
            // default limit.
            var round = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(body));
            Assert.Equal("tok|process|ajcheat*.exe|ajcheat.exe|Trampas", string.Join("|", round["token"], round["kind"], round["pattern"], round["target"], round["label"]));
            var sent = (Dictionary<string, object>)((object[])round["shots"])[0];
            Assert.Equal(shot.Jpg, Convert.FromBase64String((string)sent["jpg"]));
            // The width comes back from JSON as an int.
            Assert.Equal(640, sent["w"]);
        }
    }
}
