using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BradeZo
{
    /// <summary>
    /// One captured monitor image, stored as JPEG bytes with its width and height.
    /// </summary>
    public sealed class Shot
    {
        public int Monitor;
        public bool Primary;
        public int W, H;
        public byte[] Jpg;
    }

    /// <summary>
    /// Screenshots taken as evidence of a finding, and the body that carries them to the server.
    /// </summary>
    public static class Evidence
    {
        /// <summary>
        /// One JPEG per monitor at the given quality, scaled down to maxWidth when wider.
        /// </summary>
        public static List<Shot> CaptureAll(int maxWidth, long quality)
        {
            var shots = new List<Shot>();
            var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            var args = new EncoderParameters(1);
            args.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
            var screens = Screen.AllScreens;
            for (int i = 0; i < screens.Length; i++)
            {
                var b = screens[i].Bounds;
                int w = Math.Min(b.Width, maxWidth), h = (int)((long)b.Height * w / b.Width);
                using (var full = new Bitmap(b.Width, b.Height))
                using (var small = new Bitmap(w, h))
                using (var ms = new MemoryStream())
                {
                    using (var g = Graphics.FromImage(full)) g.CopyFromScreen(b.Left, b.Top, 0, 0, b.Size);
                    using (var g = Graphics.FromImage(small)) g.DrawImage(full, 0, 0, w, h);
                    small.Save(ms, codec, args);
                    shots.Add(new Shot { Monitor = i, Primary = screens[i].Primary, W = w, H = h, Jpg = ms.ToArray() });
                }
            }
            return shots;
        }

        /// <summary>
        /// The body posted to /api/launcher/evidence: the session token, the finding and the shots.
        /// </summary>
        public static Dictionary<string, object> Payload(string token, string kind, string pattern, string target, string label, List<Shot> shots)
        {
            return new Dictionary<string, object> {
                { "token", token }, { "kind", kind }, { "pattern", pattern }, { "target", target }, { "label", label },
                { "shots", shots.Select(s => new Dictionary<string, object> { { "monitor", s.Monitor }, { "primary", s.Primary }, { "w", s.W }, { "h", s.H }, { "jpg", Convert.ToBase64String(s.Jpg) } }).ToArray() }
            };
        }
    }
}
