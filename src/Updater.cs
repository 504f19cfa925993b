/*
 * Implements the self-update cycle of the running executable. Query asks the server and returns an
 * UpdateInfo only when it passes sanity checks and is newer. Download fetches those bytes to
 * memory, and Stage checks them against the announced size, hash, signature and file version
 * before writing them beside the executable as .new. Swap exchanges that file with the running
 * one, which is kept as .old; Relaunch starts the new copy with --updated, and Revert restores
 * .old if that hand-off fails. Both side files are named from selfPath, which is how CleanupOld
 * finds them on the next start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace BradeZo
{
    /// <summary>
    /// Update description built by Query; Sha256 is lowercased and Path is relative to the server
    /// base URL.
    /// </summary>
    public sealed class UpdateInfo
    {
        public string Version, Path, Sha256, Sig, Notes;
        public long Size;
    }

    // Auto-actualización del lanzador con relevo en caliente:
    //   1. consulta al servidor si hay versión nueva;
    //   2. descarga a RAM, verifica SHA-256 Y la firma RSA con la clave pública
    //      fijada en este binario (Config.UpdateKey) — nadie que solo domine el
    //      HTTPS puede colocar un binario.
    //   3. renombra el ejecutable en uso a .old, mueve el verificado encima y
    //      relanza. El .old se limpia en el arranque siguiente.
    //   4. si el relevo falla, se recoloca el anterior.
    public static class Updater
    {
        /// <summary>
        /// 40 MiB (41,943,040 bytes) is the limit on both the announced size and the bytes actually
        /// read.
        /// </summary>
        const long MaxSize = 40L * 1024 * 1024;

        // Sin clave pública no hay auto-actualización.
        public static bool Enabled { get { return !string.IsNullOrEmpty(Config.UpdateKey); } }

        // Versión MAYOR.MENOR.PARCHE.
        public static bool IsNewer(string candidate, string current)
        {
            // Compares the first three dot-separated parts as integers; missing parts count as 0,
            // and any non-numeric part makes the result false. For example, with "1.10.0" against
            // "1.9.3" the first parts tie at 1, then 10 > 9 gives true; "2.1" against "2.1.0" ties
            // throughout and gives false.
            string[] a = (candidate ?? "").Split('.'), b = (current ?? "").Split('.');
            for (int i = 0; i < 3; i++)
            {
                int x, y;
                if (!int.TryParse(i < a.Length ? a[i] : "0", out x) || !int.TryParse(i < b.Length ? b[i] : "0", out y)) return false;
                if (x != y) return x > y;
            }
            return false;
        }

        public static bool VerifySignature(byte[] data, string sigBase64, string keyXml)
        {
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    // Keeps the imported public key from being stored in a key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(keyXml);
                    // VerifyData hashes data with SHA-256 and checks a PKCS#1 v1.5 signature. A
                    // malformed key, bad base64 or any other exception returns false instead of
                    // throwing.
                    using (var sha = new SHA256CryptoServiceProvider())
                        return rsa.VerifyData(data, sha, Convert.FromBase64String(sigBase64));
                }
            }
            catch (Exception) { return false; }
        }

        static string Sha256Hex(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(data);
                var sb = new StringBuilder(hash.Length * 2);
                // Lowercase hex, matching the lowercased Sha256 that Query stores, so Stage can
                // compare with plain string equality.
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        static string Str(Dictionary<string, object> d, string k)
        {
            // Missing or null keys read as "", which the checks in Query then reject wherever a
            // value is required.
            object v; return d.TryGetValue(k, out v) && v != null ? v.ToString() : "";
        }

        // Consulta al servidor. Devuelve la actualización si hay una válida,
        // null si no/ante cualquier problema (nunca bloquea el arranque).
        public static UpdateInfo Query(string baseUrl, string current, string userAgent, int timeoutMs)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(baseUrl.TrimEnd('/') + "/api/launcher/update");
                req.Method = "POST";
                req.ContentType = "application/json";
                req.UserAgent = userAgent;
                req.Timeout = req.ReadWriteTimeout = timeoutMs;
                // Proxy is set to null so the request goes out directly instead of through the
                // system proxy.
                req.Proxy = null;
                var body = Encoding.UTF8.GetBytes("{\"version\":\"" + current + "\"}");
                using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    var d = new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>;
                    // Anything other than a JSON object whose update member is the boolean true
                    // means there is no update.
                    if (d == null || !d.ContainsKey("update") || !(d["update"] is bool) || !(bool)d["update"]) return null;
                    var u = new UpdateInfo
                    {
                        Version = Str(d, "version"), Path = Str(d, "path"),
                        Sha256 = Str(d, "sha256").ToLowerInvariant(), Sig = Str(d, "sig"), Notes = Str(d, "notes"),
                    };
                    // A missing or non-numeric size leaves size at 0, which the check below
                    // rejects. The path must stay under /download/update/ with no "..", and the
                    // hash must be 64 characters long.
                    long size; long.TryParse(Str(d, "size"), out size); u.Size = size;
                    // Rutas y tamaños fuera de lo previsto se descartan.
                    if (!u.Path.StartsWith("/download/update/") || u.Path.Contains("..") || u.Size <= 0 || u.Size > MaxSize
                        || u.Sha256.Length != 64 || u.Sig.Length == 0) return null;
                    // An entry that passes these checks is still dropped unless its version is
                    // strictly newer than current.
                    return IsNewer(u.Version, current) ? u : null;
                }
            }
            catch (Exception) { return null; }
        }

        public static byte[] Download(string baseUrl, UpdateInfo u, string userAgent, Action<int> progress)
        {
            // Unlike Query, this method catches no errors, so network failures and the size limit
            // reach the caller as exceptions.
            var req = (HttpWebRequest)WebRequest.Create(baseUrl.TrimEnd('/') + u.Path);
            req.UserAgent = userAgent; req.Timeout = req.ReadWriteTimeout = 30000; req.Proxy = null;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var stream = resp.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                var buf = new byte[32768]; int n, last = -1;
                while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                {
                    ms.Write(buf, 0, n);
                    if (ms.Length > MaxSize) throw new Exception("Descarga demasiado grande");
                    // Percent of the announced size; Query rejects Size <= 0, so for its results
                    // the divisor is nonzero. Progress fires only when the whole percent changes,
                    // and it is clamped to 100 if more bytes arrive than were announced.
                    int pct = (int)(ms.Length * 100 / u.Size);
                    if (progress != null && pct != last) { last = pct; progress(Math.Min(100, pct)); }
                }
                return ms.ToArray();
            }
        }

        // Tamaño + SHA-256 + firma RSA; devuelve la ruta del archivo listo para el
        // relevo.
        public static string Stage(string selfPath, byte[] data, UpdateInfo u, string keyXml)
        {
            // The checks run before anything touches the disk, and each one throws, so no file is
            // written unless size, hash and signature all match.
            if (data.Length != u.Size) throw new Exception("Tamaño distinto al anunciado");
            if (Sha256Hex(data) != u.Sha256) throw new Exception("SHA-256 distinto al anunciado");
            if (!VerifySignature(data, u.Sig, keyXml)) throw new Exception("Firma de la actualización no válida");
            string newPath = selfPath + ".new";
            File.WriteAllBytes(newPath, data);
            try
            {
                var fv = FileVersionInfo.GetVersionInfo(newPath);
                // The written file must carry the expected product name and a FileVersion that
                // extends u.Version, e.g. 1.4.2 needs 1.4.2.x. On any failure .new is deleted
                // before the exception is rethrown.
                if (fv.ProductName != "AJ Guard" || fv.FileVersion == null || !fv.FileVersion.StartsWith(u.Version + ".")) throw new Exception("El archivo no es AJ Guard " + u.Version);
            }
            catch { try { File.Delete(newPath); } catch { } throw; }
            return newPath;
        }

        public static void Swap(string selfPath, string newPath)
        {
            string old = selfPath + ".old";
            try { if (File.Exists(old)) File.Delete(old); } catch { }
            // The running file is moved aside first. If moving the new file into place then fails,
            // .old is moved back and the error is rethrown, so the original file returns to
            // selfPath.
            File.Move(selfPath, old);
            try { File.Move(newPath, selfPath); }
            catch { File.Move(old, selfPath); throw; }
        }

        // Si el relevo falla tras Swap, deja el anterior en su sitio.
        public static void Revert(string selfPath)
        {
            string old = selfPath + ".old";
            // With no .old there is nothing to restore; otherwise the file at selfPath is deleted,
            // ignoring errors, and .old takes its place.
            if (!File.Exists(old)) return;
            try { File.Delete(selfPath); } catch { }
            File.Move(old, selfPath);
        }

        public static void Relaunch(string selfPath)
        {
            // The --updated argument makes the new instance's Main wait up to ten seconds for the
            // mutex instead of exiting at once.
            Process.Start(new ProcessStartInfo(selfPath, "--updated") { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(selfPath) });
        }

        public static void CleanupOld(string selfPath)
        {
            // Deletes leftovers from Swap (.old) and from an interrupted Stage (.new), skipping
            // files that are locked or already gone.
            foreach (var p in new[] { selfPath + ".old", selfPath + ".new" })
                try { if (File.Exists(p)) File.Delete(p); } catch { }
        }
    }
}
