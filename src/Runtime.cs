/*
 * Stores a login token encrypted for the current Windows user, and inspects the machine for signs
 * of interference with a game process. The checks look for other processes holding write or
 * thread-creation handles to the game, executable PE images in private memory, click-through
 * topmost windows over the game window, and code-integrity flags that loosen driver signing. File
 * identity comes from version resources plus an embedded or catalog signature, and it is cached by
 * path, size and write time. Paths can be classed as Windows system paths or game paths. The
 * shared state is the locked facts cache and a one-time debug-privilege attempt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace BradeZo
{
    /// <summary>Recuerda el token en esta máquina. DPAPI asociado al usuario de Windows: el archivo
    /// solo se descifra con su mismo usuario y su misma máquina, así que no se ha de pegar cada vez.
    /// Los datos son por usuario.</summary>
    public static class Account
    {
        /// <summary>
        /// Folder is public and writable, and FilePath is rebuilt on every access, so assigning
        /// Folder redirects Load, Save and Clear from then on.
        /// </summary>
        public static string Folder = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "BradeZo");

        static string FilePath { get { return Path.Combine(Folder, "cuenta.dat"); } }
        /// <summary>
        /// Save and Load must mix in the same entropy bytes, or Unprotect throws and Load returns
        /// an empty string, so changing this text orphans every saved file.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BradeZo.cuenta.v1");
        /// <summary>
        /// Accepts exactly 64 lowercase hex characters; an uppercase token fails both Save and
        /// Load.
        /// </summary>
        static readonly Regex Shape = new Regex("^[a-f0-9]{64}$", RegexOptions.Compiled);

        /// <summary>
        /// Never throws and never returns null: a missing file, a decryption failure (another user
        /// or machine, a damaged file) or decrypted text of the wrong shape all give an empty
        /// string.
        /// </summary>
        public static string Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return "";
                byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath),
                    Entropy, DataProtectionScope.CurrentUser);
                string t = Encoding.UTF8.GetString(plain);
                // The shape check runs again after decryption, so a file that decrypts to anything
                // else reads as no token.
                return Shape.IsMatch(t) ? t : "";
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// A null or malformed token is refused before the disk is touched; an existing file is
        /// overwritten, and any IO or crypto exception gives false.
        /// </summary>
        public static bool Save(string token)
        {
            try
            {
                if (token == null || !Shape.IsMatch(token)) return false;
                // CreateDirectory does nothing when the folder already exists, so Save can run
                // repeatedly.
                Directory.CreateDirectory(Folder);
                File.WriteAllBytes(FilePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(token),
                    Entropy, DataProtectionScope.CurrentUser));
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Failures are swallowed, so a file that could not be deleted will still be returned by
        /// the next Load.
        /// </summary>
        public static void Clear()
        {
            try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch (Exception) { }
        }
    }

    /// <summary>Identidad de un archivo: datos de versión de sus propiedades y el firmante del
    /// certificado.</summary>
    public sealed class FileFacts
    {
        /// <summary>
        /// Every text field defaults to an empty string, and Facts stores trimmed, non-null values,
        /// so consumers never see null here.
        /// </summary>
        public string Path = "", OriginalName = "", Product = "", Description = "", Company = "", Internal = "";
        /// <summary>
        /// Signed comes from VerifySignature; Signer is filled only when Signed is true and can
        /// still be empty.
        /// </summary>
        public bool Signed;
        public string Signer = "";

        /// <summary>
        /// A lazy iterator that reads the fields when enumerated and yields five labelled pairs in
        /// a fixed order; Path, Signed and Signer are not included.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> Fields()
        {
            yield return new KeyValuePair<string, string>("nombre original", OriginalName);
            yield return new KeyValuePair<string, string>("producto", Product);
            yield return new KeyValuePair<string, string>("descripción", Description);
            yield return new KeyValuePair<string, string>("nombre interno", Internal);
            yield return new KeyValuePair<string, string>("empresa", Company);
        }
    }

    /// <summary>
    /// One entry per foreign process; Access is the OR of the access masks of all its qualifying
    /// handles to the target.
    /// </summary>
    public sealed class HandleHit
    {
        public int Pid;
        public string Path = "";
        public uint Access;
    }

    /// <summary>
    /// Coverage is the integer percentage of the game window's area that the window overlaps,
    /// between 60 and 100.
    /// </summary>
    public sealed class OverlayHit
    {
        public int Pid;
        public string Path = "", Title = "", Class = "";
        public int Coverage;
    }

    public static class Deep
    {
        /// <summary>
        /// The trailing backslash is forced so a prefix test matches only paths inside the folder:
        /// with "C:\Windows\", a path under "C:\WindowsOld" does not match.
        /// </summary>
        static readonly string WinDir = (Environment.GetFolderPath(Environment.SpecialFolder.Windows) ?? @"C:\Windows").TrimEnd('\\') + @"\";
        /// <summary>
        /// The Temp folder under Windows is carved out of the system-path test.
        /// </summary>
        static readonly string WinTemp = WinDir + @"Temp\";
        /// <summary>
        /// The key includes size and write time, so a file replaced in place gets a fresh entry
        /// instead of stale facts; path comparison ignores case.
        /// </summary>
        static readonly Dictionary<string, FileFacts> factsCache = new Dictionary<string, FileFacts>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Example: "C:\Windows\System32\a.dll" is true, "C:\Windows\Temp\a.exe" is false, and any
        /// path containing "\WindowsApps\" is true wherever it sits.
        /// </summary>
        public static bool IsSystemPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            if (path.StartsWith(WinDir, StringComparison.OrdinalIgnoreCase)
                && !path.StartsWith(WinTemp, StringComparison.OrdinalIgnoreCase)) return true;
            return path.IndexOf(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>¿Vive de verdad en el juego (o en FiveM)?</summary>
        public static bool IsGamePath(string path, string gameDir)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // Lowercasing once lets the FiveM folder tests and the gameDir prefix test all ignore
            // case.
            string p = path.ToLowerInvariant();
            if (p.Contains(@"\fivem.app\") || p.Contains(@"\appdata\local\fivem\")) return true;
            // With an empty gameDir, only the two FiveM folders count as game paths.
            return !string.IsNullOrEmpty(gameDir) && p.StartsWith(gameDir.ToLowerInvariant());
        }

        /// <summary>
        /// Returns null when the process cannot be opened with limited query rights or the name
        /// query fails; the handle is closed in every case.
        /// </summary>
        public static string ImagePath(int pid)
        {
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED, false, pid);
            if (h == IntPtr.Zero) { return null; }
            try
            {
                StringBuilder sb = new StringBuilder(1024);
                // cap goes in as the buffer size and comes back as the number of characters
                // written.
                int cap = sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref cap) ? sb.ToString() : null;
            }
            finally { CloseHandle(h); }
        }

        /// <summary>
        /// Returns null for a missing file or a path FileInfo rejects; otherwise the facts for this
        /// exact path, size and write time, built once and then served from the cache.
        /// </summary>
        public static FileFacts Facts(string path)
        {
            FileInfo fi; try { fi = new FileInfo(path); if (!fi.Exists) return null; } catch { return null; }
            // Example key: "C:\g\x.dll|40960|123456", so a rewrite that changes size or timestamp
            // misses the cache.
            string key = path + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
            // The lock covers only the lookup and the insert, so two threads may build facts for
            // the same key at once; the later insert wins with equal content.
            lock (factsCache) { FileFacts hit; if (factsCache.TryGetValue(key, out hit)) return hit; }
            FileFacts f = new FileFacts { Path = path };
            try
            {
                FileVersionInfo v = FileVersionInfo.GetVersionInfo(path);
                // Missing version strings become empty; if reading the version block throws, the
                // fields stay empty and the signature check still runs.
                f.OriginalName = (v.OriginalFilename ?? "").Trim();
                f.Product = (v.ProductName ?? "").Trim();
                f.Description = (v.FileDescription ?? "").Trim();
                f.Company = (v.CompanyName ?? "").Trim();
                f.Internal = (v.InternalName ?? "").Trim();
            }
            catch { }
            f.Signed = VerifySignature(path);
            if (f.Signed)
            {
                try
                {
                    // For a file signed only through a catalog there is no embedded certificate,
                    // so this throws, the exception is swallowed, and Signer stays empty while
                    // Signed is true.
                    X509Certificate2 c = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                    f.Signer = c.GetNameInfo(X509NameType.SimpleName, false) ?? "";
                }
                catch { }
            }
            // A size bound: past 4000 entries the whole cache is dropped and refilled starting
            // with this entry.
            lock (factsCache) { if (factsCache.Count > 4000) factsCache.Clear(); factsCache[key] = f; }
            return f;
        }

        /// <summary>Firma de Windows comprobada por el sistema: WinVerifyTrust consulta el catálogo
        /// firmado y la cadena de confianza.</summary>
        public static bool VerifySignature(string path)
        {
            // VerifyCatalog uses the same action GUID, so embedded and catalog signatures are
            // judged by the same policy.
            Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            WINTRUST_FILE_INFO info = new WINTRUST_FILE_INFO();
            info.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            info.pcwszFilePath = path;
            // WINTRUST_DATA holds only a pointer to the file info, so the struct is copied into
            // unmanaged memory, which must outlive both WinVerifyTrust calls.
            IntPtr fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            try
            {
                Marshal.StructureToPtr(info, fileInfo, false);
                WINTRUST_DATA data = new WINTRUST_DATA();
                data.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
                data.dwUIChoice = 2;             // WTD_UI_NONE: sin diálogos
                data.fdwRevocationChecks = 0;    // WTD_REVOKE_NONE
                data.dwUnionChoice = 1;          // WTD_CHOICE_FILE
                data.pFile = fileInfo;
                data.dwStateAction = 1;          // verificar
                data.dwProvFlags = 0x00001000;   // solo caché, sin descargas de la red
                // Only a result of 0 counts as trusted; every non-zero result falls through to the
                // catalog checks.
                int r = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
                // The close call releases the state data the verify call left in
                // data.hWVTStateData, which comes back through the ref parameter; it runs even
                // when verification failed.
                data.dwStateAction = 2;          // cerrar
                WinVerifyTrust(new IntPtr(-1), ref action, ref data);
                // A file with no embedded signature may still be signed through a catalog.
                return r == 0 || VerifyCatalog(path, "SHA256") || VerifyCatalog(path, "SHA1");
            }
            catch { return false; }
            finally
            {
                // DestroyStructure frees the unmanaged copy of the path string made by
                // StructureToPtr before the block itself is freed.
                Marshal.DestroyStructure(fileInfo, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(fileInfo);
            }
        }

        /// <summary>Firma por catálogo: busca el catálogo del sistema que lista el hash del archivo
        /// y lo comprueba con WinVerifyTrust.</summary>
        static bool VerifyCatalog(string path, string hashAlg)
        {
            // The steps are: acquire a catalog context for the hash algorithm, hash the file, find
            // a catalog listing that hash, read its path, and verify the file as a member of it;
            // any failed step returns false.
            Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            IntPtr admin = IntPtr.Zero, cat = IntPtr.Zero, catInfo = IntPtr.Zero, hashBuf = IntPtr.Zero;
            try
            {
                // Wide sharing lets the file be hashed while other processes have it open for
                // writing or deletion; the stream stays open until verification ends.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    if (!CryptCATAdminAcquireContext2(out admin, IntPtr.Zero, hashAlg, IntPtr.Zero, 0)) return false;
                    uint size = 0;
                    // The first call passes no buffer and only reports the hash size in bytes.
                    CryptCATAdminCalcHashFromFileHandle2(admin, fs.SafeFileHandle.DangerousGetHandle(), ref size, null, 0);
                    byte[] hash = new byte[size];
                    // A zero size or a failed second call means the file could not be hashed for
                    // this algorithm.
                    if (size == 0 || !CryptCATAdminCalcHashFromFileHandle2(admin, fs.SafeFileHandle.DangerousGetHandle(), ref size, hash, 0)) return false;
                    // Only the first catalog listing the hash is checked, since the
                    // previous-context argument is zero.
                    cat = CryptCATAdminEnumCatalogFromHash(admin, hash, size, 0, IntPtr.Zero);
                    CATALOG_INFO ci = new CATALOG_INFO();
                    ci.cbStruct = (uint)Marshal.SizeOf(typeof(CATALOG_INFO));
                    if (cat == IntPtr.Zero || !CryptCATCatalogInfoFromContext(cat, ref ci, 0)) return false;
                    // The catalog info struct takes the hash by pointer, so it is copied into
                    // unmanaged memory that is freed in the finally block.
                    hashBuf = Marshal.AllocHGlobal(hash.Length);
                    Marshal.Copy(hash, 0, hashBuf, hash.Length);
                    WINTRUST_CATALOG_INFO wc = new WINTRUST_CATALOG_INFO();
                    wc.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_CATALOG_INFO));
                    wc.pcwszCatalogFilePath = ci.wszCatalogFile;
                    // The catalog lists its members under the hash in upper-case hex.
                    wc.pcwszMemberTag = BitConverter.ToString(hash).Replace("-", "");
                    wc.pcwszMemberFilePath = path;
                    wc.pbCalculatedFileHash = hashBuf;
                    wc.cbCalculatedFileHash = size;
                    // Passing the same admin context makes WinVerifyTrust use the context and
                    // algorithm the hash was computed with.
                    wc.hCatAdmin = admin;
                    catInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_CATALOG_INFO)));
                    Marshal.StructureToPtr(wc, catInfo, false);
                    WINTRUST_DATA data = new WINTRUST_DATA();
                    data.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
                    data.dwUIChoice = 2;             // WTD_UI_NONE
                    data.dwUnionChoice = 2;          // WTD_CHOICE_CATALOG
                    data.pFile = catInfo;
                    data.dwStateAction = 1;
                    data.dwProvFlags = 0x00001000;
                    int r = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
                    data.dwStateAction = 2;
                    WinVerifyTrust(new IntPtr(-1), ref action, ref data);
                    return r == 0;
                }
            }
            catch { return false; }
            finally
            {
                // Release runs in reverse order of acquisition: the struct and hash buffer first,
                // then the catalog context, which needs the admin context, and the admin context
                // last.
                if (catInfo != IntPtr.Zero) { Marshal.DestroyStructure(catInfo, typeof(WINTRUST_CATALOG_INFO)); Marshal.FreeHGlobal(catInfo); }
                if (hashBuf != IntPtr.Zero) Marshal.FreeHGlobal(hashBuf);
                if (cat != IntPtr.Zero) CryptCATAdminReleaseCatalogContext(admin, cat, 0);
                if (admin != IntPtr.Zero) CryptCATAdminReleaseContext(admin, 0);
            }
        }

        const uint PROCESS_DUP_HANDLE = 0x0040, PROCESS_QUERY_LIMITED = 0x1000;
        const uint PROCESS_VM_READ = 0x0010, PROCESS_QUERY_INFORMATION = 0x0400;
        const uint PROCESS_VM_OPERATION = 0x0008, PROCESS_VM_WRITE = 0x0020, PROCESS_CREATE_THREAD = 0x0002;
        /// <summary>
        /// A handle counts as a write handle if it grants either memory writing or remote thread
        /// creation; this is public so callers can test HandleHit.Access.
        /// </summary>
        public const uint WriteMask = PROCESS_VM_WRITE | PROCESS_CREATE_THREAD;
        /// <summary>
        /// EnterDebugMode is tried only on the first call, and its failure is ignored; later calls
        /// run with whatever privileges the process then has.
        /// </summary>
        static bool debugTried;

        /// <summary>
        /// Takes one snapshot of all system handles and finds this process's own handle to the
        /// target, which reveals the target's kernel object address and type index. It then
        /// collects every other process's handle of that type, with write or thread rights, to the
        /// same object, merged into one entry per owner process.
        /// </summary>
        public static List<HandleHit> WriteHandlesTo(int targetPid)
        {
            Dictionary<int, HandleHit> hits = new Dictionary<int, HandleHit>();
            if (!debugTried) { debugTried = true; try { Process.EnterDebugMode(); } catch { } }
            int self = Process.GetCurrentProcess().Id;
            // This handle must stay open for the whole scan, because its entry in the snapshot is
            // what identifies the target; it is closed in the finally block.
            IntPtr target = OpenProcess(PROCESS_QUERY_LIMITED, false, targetPid);
            if (target == IntPtr.Zero) { return new List<HandleHit>(); }
            IntPtr buf = IntPtr.Zero;
            Dictionary<int, IntPtr> owners = new Dictionary<int, IntPtr>();
            try
            {
                // Any status other than 0 and 0xC0000004, or a buffer already at 512 MiB, ends
                // with an empty list. Otherwise the next size is double the current one or the
                // reported length plus 1 MiB, whichever is larger. Example: from 8 MiB with len at
                // 20 MiB, the next try uses max(16, 21) = 21 MiB.
                int bufSize = 8 << 20, len, status;
                for (;;)
                {
                    buf = Marshal.AllocHGlobal(bufSize);
                    status = NtQuerySystemInformation(64, buf, bufSize, out len);
                    if (status == 0) { break; }
                    Marshal.FreeHGlobal(buf);
                    buf = IntPtr.Zero;
                    if (status != unchecked((int)0xC0000004) || bufSize >= 512 << 20) { return new List<HandleHit>(); }
                    bufSize = Math.Max(bufSize * 2, len + (1 << 20));
                }
                // The snapshot starts with a pointer-sized entry count, and entries begin 16 bytes
                // in.
                long count = Marshal.ReadIntPtr(buf).ToInt64();
                // Nuestro propio manipulador al juego da la dirección del objeto proceso y su
                // índice de tipo; con ellos se reconocen los manipuladores ajenos al mismo proceso.
                IntPtr gameObject = IntPtr.Zero; int processType = -1;
                for (long i = 0; i < count; i++)
                {
                    // Each entry is 40 bytes: object address at offset 0, owner process id at 8,
                    // handle value at 16, access mask at 24, and type index as an unsigned 16-bit
                    // value at 30.
                    IntPtr e = new IntPtr(buf.ToInt64() + 16 + i * 40);
                    IntPtr owner = Marshal.ReadIntPtr(e, 8);
                    if (owner.ToInt64() != self) { continue; }
                    if (Marshal.ReadIntPtr(e, 16) != target) { continue; }
                    gameObject = Marshal.ReadIntPtr(e, 0); processType = (ushort)Marshal.ReadInt16(e, 30);
                    break;
                }
                // Without our own entry there is neither a type index nor an object to compare
                // against, so the scan gives up.
                if (processType < 0) { return new List<HandleHit>(); }
                for (long i = 0; i < count; i++)
                {
                    IntPtr e = new IntPtr(buf.ToInt64() + 16 + i * 40);
                    if ((ushort)Marshal.ReadInt16(e, 30) != processType) { continue; }
                    uint access = (uint)Marshal.ReadInt32(e, 24);
                    if ((access & WriteMask) == 0) { continue; }
                    int from = (int)Marshal.ReadIntPtr(e, 8).ToInt64();
                    // Skips our own handles, the target's handles to itself, and process ids 0 to
                    // 4.
                    if (from == self || from == targetPid || from <= 4) { continue; }
                    bool same;
                    // When the object address in the snapshot is zero, matching falls back to
                    // duplicating the handle into this process and asking which process it refers
                    // to.
                    if (gameObject != IntPtr.Zero) { same = Marshal.ReadIntPtr(e, 0) == gameObject; }
                    else { same = DuplicatePointsTo(owners, from, Marshal.ReadIntPtr(e, 16), targetPid); }
                    if (!same) { continue; }
                    HandleHit h;
                    // The image path is looked up once per owner; later handles from the same
                    // owner only add their access bits.
                    if (!hits.TryGetValue(from, out h)) { h = hits[from] = new HandleHit { Pid = from, Path = ImagePath(from) ?? "" }; }
                    h.Access |= access;
                }
            }
            finally
            {
                if (buf != IntPtr.Zero) { Marshal.FreeHGlobal(buf); }
                // Owner handles opened for duplication are cached across entries and closed here;
                // zero entries record opens that failed.
                foreach (IntPtr hp in owners.Values) { if (hp != IntPtr.Zero) { CloseHandle(hp); } }
                CloseHandle(target);
            }
            return new List<HandleHit>(hits.Values);
        }
        /// <summary>
        /// A failed open is cached as zero, so an owner that cannot be opened is not retried for
        /// each of its handles. The duplicate is requested with limited query rights only and is
        /// closed after its process id is read.
        /// </summary>
        static bool DuplicatePointsTo(Dictionary<int, IntPtr> owners, int owner, IntPtr handle, int targetPid)
        {
            IntPtr src;
            if (!owners.TryGetValue(owner, out src)) { owners[owner] = src = OpenProcess(PROCESS_DUP_HANDLE, false, owner); }
            if (src == IntPtr.Zero) { return false; }
            IntPtr dup;
            if (!DuplicateHandle(src, handle, GetCurrentProcess(), out dup, PROCESS_QUERY_LIMITED, false, 0)) { return false; }
            try { return GetProcessId(dup) == targetPid; } finally { CloseHandle(dup); }
        }

        /// <summary>Imágenes PE en memoria privada ejecutable, cargadas sin pasar por Windows.</summary>
        public static List<long> ManualMappedImages(int pid)
        {
            List<long> bases = new List<long>();
            // Returns an empty list if the process cannot be opened for reading and querying.
            IntPtr h = OpenProcess(PROCESS_VM_READ | PROCESS_QUERY_INFORMATION, false, pid);
            if (h == IntPtr.Zero) { return bases; }
            try
            {
                HashSet<long> seen = new HashSet<long>();
                byte[] head = new byte[1024];
                // Walks regions from 0x10000 to 0x7FFFFFFF0000, stopping after 200000 regions so a
                // damaged address space cannot loop for long.
                ulong addr = 0x10000, end = 0x7FFFFFFF0000;
                int steps = 0;
                while (addr < end && steps++ < 200000)
                {
                    MEMORY_BASIC_INFORMATION64 m;
                    if (VirtualQueryEx(h, new IntPtr((long)addr), out m, (uint)Marshal.SizeOf(typeof(MEMORY_BASIC_INFORMATION64))) == 0) { break; }
                    // The walk ends if a region does not move the cursor forward, which guards
                    // against an endless loop on bad region data.
                    ulong next = m.BaseAddress + m.RegionSize;
                    if (next <= addr) { break; }
                    // exec holds for any protection that has a bit set within 0xF0.
                    bool exec = (m.Protect & 0xF0) != 0;
                    // Una imagen cargada la pone Windows (MEM_IMAGE); una manual queda en memoria privada ejecutable.
                    if (m.State == 0x1000 && m.Type == 0x20000 && exec)
                    {
                        // Both the allocation base and the region's own base are tried, each at
                        // most once across the walk thanks to seen, because a header may start at
                        // either address.
                        long ib = (long)m.AllocationBase;
                        if (seen.Add(ib) && LooksLikePe(h, ib, head)) { bases.Add(ib); }
                        if ((long)m.BaseAddress != ib && seen.Add((long)m.BaseAddress) && LooksLikePe(h, (long)m.BaseAddress, head)) { bases.Add((long)m.BaseAddress); }
                    }
                    addr = next;
                }
            }
            finally { CloseHandle(h); }
            return bases;
        }
        /// <summary>
        /// Reads 1024 bytes into the shared buffer and needs at least 0x100 of them, the "MZ" mark,
        /// and an e_lfanew at 0x3C pointing inside the buffer at "PE\0\0". Example: e_lfanew 0x80
        /// checks bytes 0x80 to 0x83, and any value of 1020 or more fails.
        /// </summary>
        static bool LooksLikePe(IntPtr h, long at, byte[] head)
        {
            IntPtr read;
            if (!ReadProcessMemory(h, new IntPtr(at), head, head.Length, out read) || read.ToInt64() < 0x100) { return false; }
            if (head[0] != 'M' || head[1] != 'Z') { return false; }
            int lfanew = BitConverter.ToInt32(head, 0x3C);
            return lfanew > 0 && lfanew < head.Length - 4 && head[lfanew] == 'P' && head[lfanew + 1] == 'E' && head[lfanew + 2] == 0 && head[lfanew + 3] == 0;
        }

        /// <summary>Ventanas de otros procesos, siempre encima, superpuestas y transparentes al ratón,
        /// que cubren la mayor parte de la ventana del juego, sin contar la nuestra ni el juego.</summary>
        public static List<OverlayHit> OverlaysOver(int gamePid)
        {
            // The first pass takes the largest visible window of the game process as its frame;
            // the second tests every other visible window, except this process's own, against it.
            List<OverlayHit> hits = new List<OverlayHit>();
            RECT game = new RECT();
            long gameArea = 0; uint gamePidU = (uint)gamePid;
            EnumWindows((w, l) => {
                uint pid; GetWindowThreadProcessId(w, out pid);
                if (pid != gamePidU || !IsWindowVisible(w)) { return true; }
                RECT r; if (!GetWindowRect(w, out r)) { return true; }
                // Example: a 1920 by 1080 window gives an area of 2073600, which beats any smaller
                // window from the same process.
                long a = (long)(r.R - r.L) * (r.B - r.T);
                if (a > gameArea) { gameArea = a; game = r; }
                return true;
            }, IntPtr.Zero);
            // A largest game window under 40000 square pixels (160 by 250) means there is no
            // usable frame to cover, so nothing is reported.
            if (gameArea < 160 * 250) { return hits; }
            EnumWindows((w, l) => {
                uint pid; GetWindowThreadProcessId(w, out pid);
                if (pid == gamePidU || (int)pid == Process.GetCurrentProcess().Id || !IsWindowVisible(w)) { return true; }
                long ex = GetWindowLongPtr(w, GWL_EXSTYLE).ToInt64();
                RECT r; if (!GetWindowRect(w, out r)) { return true; }
                int coverage = OverlayCoverage(game.L, game.T, game.R, game.B, r.L, r.T, r.R, r.B, ex);
                if (coverage < 0) { return true; }
                StringBuilder t = new StringBuilder(256); GetWindowText(w, t, t.Capacity);
                StringBuilder c = new StringBuilder(256); GetClassName(w, c, c.Capacity);
                hits.Add(new OverlayHit { Pid = (int)pid, Path = ImagePath((int)pid) ?? "", Title = t.ToString(), Class = c.ToString(), Coverage = coverage });
                return true;
            }, IntPtr.Zero);
            return hits;
        }
        /// <summary>
        /// Returns -1 unless the window is layered, click-through and topmost and covers at least
        /// 60 percent of the game area. Example: game 0,0,1000,800 (area 800000) and window
        /// 0,0,1000,500 give 500000*100/800000 = 62, returned as 62; integer division truncates.
        /// </summary>
        public static int OverlayCoverage(int gl, int gt, int gr, int gb, int l, int t, int r, int b, long exStyle)
        {
            // Solo capas superpuestas, transparentes al ratón y siempre encima.
            if ((exStyle & WS_EX_LAYERED) == 0 || (exStyle & WS_EX_TRANSPARENT) == 0 || (exStyle & WS_EX_TOPMOST) == 0) { return -1; }
            long gameArea = (long)(gr - gl) * (gb - gt);
            if (gameArea <= 0) { return -1; }
            long iw = Math.Min(r, gr) - Math.Max(l, gl);
            long ih = Math.Min(b, gb) - Math.Max(t, gt);
            if (iw <= 0 || ih <= 0) { return -1; }
            // iw*ih is at most the game area once clipped, so the percentage stays within 0 to 100
            // and fits in int.
            int cov = (int)(iw * ih * 100 / gameArea);
            return cov >= 60 ? cov : -1;
        }

        /// <summary>Ruta Win32 de un controlador cargado a partir de su dirección base.</summary>
        public static string DriverPath(IntPtr imageBase)
        {
            // Returns null when the name cannot be read, or when the result matches none of the
            // mapped forms and is not a drive-letter path.
            StringBuilder sb = new StringBuilder(520);
            if (GetDeviceDriverFileName(imageBase, sb, sb.Capacity) == 0) { return null; }
            string s = sb.ToString();
            // The substring lengths match each stripped prefix.
            // "\SystemRoot\System32\drivers\a.sys" becomes WinDir plus "System32\drivers\a.sys",
            // "\??\C:\a.sys" becomes "C:\a.sys", and "system32\a.sys" gets WinDir in front.
            if (s.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase)) { return WinDir + s.Substring(12); }
            if (s.StartsWith(@"\??\")) { return s.Substring(4); }
            if (s.StartsWith(@"\Windows\", StringComparison.OrdinalIgnoreCase)) { return WinDir + s.Substring(9); }
            if (s.StartsWith(@"system32\", StringComparison.OrdinalIgnoreCase)) { return WinDir + s; }
            return (s.Length > 2 && s[1] == ':') ? s : null;
        }

        /// <summary>
        /// Returns a message for the first weakening found, checked in this order: checks off, test
        /// signing, kernel debugging. Returns null when none is set or the query fails.
        /// </summary>
        public static string WeakKernel()
        {
            IntPtr buf = Marshal.AllocHGlobal(8);
            try
            {
                // The first 4 bytes must carry the structure size, 8, before the query; the flags
                // come back in the next 4.
                Marshal.WriteInt32(buf, 0, 8); Marshal.WriteInt32(buf, 4, 0);
                int len;
                if (NtQuerySystemInformation(SYSTEM_CODEINTEGRITY, buf, 8, out len) != 0) { return null; }
                uint ci = (uint)Marshal.ReadInt32(buf, 4);
                if ((ci & CI_ENABLED) == 0) { return "comprobación de firma de drivers desactivada"; }
                if ((ci & CI_TESTSIGN) != 0) { return "modo de firma de prueba (testsigning) activado"; }
                if ((ci & CI_KMCI_DEBUG) != 0) { return "depuración de kernel activada"; }
                return null;
            }
            catch { return null; }
            finally { Marshal.FreeHGlobal(buf); }
        }

        // ---------------- P/Invoke ----------------
        [StructLayout(LayoutKind.Sequential)]
        struct MEMORY_BASIC_INFORMATION64
        {
            /// <summary>
            /// Field order and the padding fields match the 64-bit layout that VirtualQueryEx
            /// fills, and none may be moved or removed.
            /// </summary>
            public ulong BaseAddress, AllocationBase;
            public uint AllocationProtect, __a1;
            public ulong RegionSize;
            public uint State, Protect, Type, __a2;
        }
        /// <summary>
        /// The order left, top, right, bottom matches the native rectangle that GetWindowRect
        /// writes.
        /// </summary>
        struct RECT { public int L, T, R, B; }
        delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        // Un WINTRUST_DATA que no es de su versión lo rechaza el sistema y da "no firmado" a todos.
        [StructLayout(LayoutKind.Sequential)]
        struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData, pSIPClientData;
            public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData, pwszURLReference;
            public uint dwProvFlags, dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct CATALOG_INFO
        {
            public uint cbStruct;
            /// <summary>
            /// Inline buffer of 260 characters that receives the catalog file path.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string wszCatalogFile;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WINTRUST_CATALOG_INFO
        {
            /// <summary>
            /// cbStruct is set by the caller before use; dwCatalogVersion stays 0.
            /// </summary>
            public uint cbStruct, dwCatalogVersion;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszCatalogFilePath, pcwszMemberTag, pcwszMemberFilePath;
            public IntPtr hMemberFile, pbCalculatedFileHash;
            public uint cbCalculatedFileHash;
            public IntPtr pcCatalogContext, hCatAdmin;
        }

        [DllImport("ntdll.dll")] static extern int NtQuerySystemInformation(int cls, IntPtr buf, int len, out int ret);
        // wintrust: prueba activa de firma (Authenticode y catálogos).
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WINTRUST_DATA data);
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool CryptCATAdminAcquireContext2(out IntPtr admin, IntPtr subsystem, string hashAlg, IntPtr policy, uint flags);
        [DllImport("wintrust.dll", SetLastError = true)] static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr admin, IntPtr file, ref uint size, byte[] hash, uint flags);
        [DllImport("wintrust.dll")] static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr admin, byte[] hash, uint size, uint flags, IntPtr prev);
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)] static extern bool CryptCATCatalogInfoFromContext(IntPtr catInfo, ref CATALOG_INFO info, uint flags);
        [DllImport("wintrust.dll")] static extern bool CryptCATAdminReleaseCatalogContext(IntPtr admin, IntPtr catInfo, uint flags);
        [DllImport("wintrust.dll")] static extern bool CryptCATAdminReleaseContext(IntPtr admin, uint flags);

        [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll")] static extern int GetProcessId(IntPtr h);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool DuplicateHandle(IntPtr srcProc, IntPtr src, IntPtr dstProc, out IntPtr dst, uint access, bool inherit, uint options);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder s, ref int size);
        [DllImport("kernel32.dll")] static extern int VirtualQueryEx(IntPtr h, IntPtr addr, out MEMORY_BASIC_INFORMATION64 m, uint len);
        [DllImport("kernel32.dll")] static extern bool ReadProcessMemory(IntPtr h, IntPtr addr, byte[] buf, int size, out IntPtr read);
        [DllImport("psapi.dll", CharSet = CharSet.Unicode)] static extern uint GetDeviceDriverFileName(IntPtr imageBase, StringBuilder s, int size);
        [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hWnd, out RECT r);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int index);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr hWnd, StringBuilder s, int max);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr hWnd, StringBuilder s, int max);

        /// <summary>
        /// Index passed to GetWindowLongPtr to read the extended window style tested by
        /// OverlayCoverage.
        /// </summary>
        const int GWL_EXSTYLE = -20;
        const long WS_EX_TOPMOST = 0x00000008, WS_EX_TRANSPARENT = 0x00000020, WS_EX_LAYERED = 0x00080000;
        const int SYSTEM_CODEINTEGRITY = 103;
        const uint CI_ENABLED = 1, CI_TESTSIGN = 2, CI_KMCI_DEBUG = 0x80;
    }
}
