/*
 * Gathers a hardware and system profile into a string-keyed dictionary. WMI classes are read
 * through Query, text values are normalized by Clean and Join, and a few values come from Windows
 * Forms, the network stack and kernel32. Each source is read separately and its failures are
 * swallowed, so a missing source just leaves its keys out (or empty arrays for gpus and disks).
 * VmHint reuses the maker, model, board and first GPU strings to flag a likely virtual machine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BradeZo
{
    // Especificaciones del equipo.
    public static class Specs
    {
        [DllImport("kernel32.dll")] static extern ulong GetTickCount64();

        /// <summary>
        /// Runs a WQL SELECT of props from cls and returns one row per object, with each property
        /// as trimmed invariant-culture text or "" if it can't be read. Any failure of the query
        /// itself yields an empty list, which callers see as null from FirstOrDefault.
        /// </summary>
        static List<Dictionary<string, string>> Query(string cls, params string[] props)
        {
            var list = new List<Dictionary<string, string>>();
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT " + string.Join(", ", props) + " FROM " + cls))
                foreach (ManagementObject o in s.Get())
                {
                    var row = new Dictionary<string, string>();
                    foreach (var p in props)
                        try { row[p] = Convert.ToString(o[p], CultureInfo.InvariantCulture).Trim(); } catch { row[p] = ""; }
                    list.Add(row);
                }
            }
            catch { /* WMI suprimido/ausente */ }
            return list;
        }

        // quita relleno OEM y recorta
        static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Collapses runs of whitespace to single spaces, e.g. "  Foo   Bar\t9 " becomes "Foo
            // Bar 9".
            s = string.Join(" ", s.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
            var l = s.ToLowerInvariant();
            // Placeholder firmware values such as "To Be Filled By O.E.M." or "Default string"
            // become "", so Join then drops them; other values are cut to 90 characters.
            if (l.Contains("o.e.m") || l.Contains("default string") || l == "system product name" || l == "system manufacturer" || l == "none") return "";
            return s.Length > 90 ? s.Substring(0, 90) : s;
        }

        static string Join(params string[] parts) { return string.Join(" ", parts.Where(p => !string.IsNullOrEmpty(p))); }

        public static string VmHint(string maker, string model, string board, string gpu)
        {
            var txt = (maker + "|" + model + "|" + board + "|" + gpu).ToLowerInvariant();
            var marks = new[] { "vmware", "virtualbox", "innotek", "qemu", "kvm", "xen", "parallels", "bochs", "virtual machine", "bhyve" };
            // The fields are joined with "|" and searched for each marker in array order, and the
            // first hit is returned. "innotek" is reported as "virtualbox", and no hit returns "".
            foreach (var m in marks) if (txt.Contains(m)) return m == "innotek" ? "virtualbox" : m;
            return "";
        }

        public static Dictionary<string, object> Collect()
        {
            var p = new Dictionary<string, object>();
            string maker = "", model = "", board = "", gpu = "";
            var cpu = Query("Win32_Processor", "Name", "NumberOfCores", "NumberOfLogicalProcessors").FirstOrDefault();
            if (cpu != null)
            {
                p["cpu"] = Clean(cpu["Name"]);
                // cores and threads are set only when WMI gives a parseable integer.
                int n; if (int.TryParse(cpu["NumberOfCores"], out n)) p["cores"] = n;
                if (int.TryParse(cpu["NumberOfLogicalProcessors"], out n)) p["threads"] = n;
            }
            var cs = Query("Win32_ComputerSystem", "TotalPhysicalMemory", "Manufacturer", "Model").FirstOrDefault();
            if (cs != null)
            {
                double bytes;
                // TotalPhysicalMemory is in bytes and is rounded to whole GiB, e.g. 17,095,000,000
                // / 1,073,741,824 ≈ 15.92, stored as 16.
                if (double.TryParse(cs["TotalPhysicalMemory"], NumberStyles.Any, CultureInfo.InvariantCulture, out bytes))
                    p["ramGb"] = (int)Math.Round(bytes / 1073741824.0);
                maker = Clean(cs["Manufacturer"]); model = Clean(cs["Model"]);
                p["system"] = Join(maker, model);
            }
            // Up to four distinct non-empty adapter names; the first one also feeds VmHint.
            var gpus = Query("Win32_VideoController", "Name").Select(g => Clean(g["Name"])).Where(g => g.Length > 0).Distinct().Take(4).ToArray();
            p["gpus"] = gpus;
            if (gpus.Length > 0) gpu = gpus[0];
            var bb = Query("Win32_BaseBoard", "Manufacturer", "Product").FirstOrDefault();
            if (bb != null) { board = Join(Clean(bb["Manufacturer"]), Clean(bb["Product"])); p["board"] = board; }
            var bios = Query("Win32_BIOS", "Manufacturer", "SMBIOSBIOSVersion").FirstOrDefault();
            if (bios != null) p["bios"] = Join(Clean(bios["Manufacturer"]), Clean(bios["SMBIOSBIOSVersion"]));
            var dlist = new List<Dictionary<string, object>>();
            // Only the first eight drives are considered; drives with an empty model are skipped
            // after that cut, not before it.
            foreach (var dk in Query("Win32_DiskDrive", "Model", "Size", "InterfaceType").Take(8))
            {
                var diskModel = Clean(dk["Model"]); if (diskModel.Length == 0) continue;
                // A Size that doesn't parse leaves sz at 0, so that disk reports 0 GB.
                double sz; double.TryParse(dk["Size"], NumberStyles.Any, CultureInfo.InvariantCulture, out sz);
                var lm = diskModel.ToLowerInvariant();
                // NVMe in the model wins over SSD, which wins over a USB interface type; otherwise
                // kind is empty.
                string kind = lm.Contains("nvme") ? "NVMe" : (lm.Contains("ssd") ? "SSD" : (dk["InterfaceType"] == "USB" ? "USB" : ""));
                dlist.Add(new Dictionary<string, object> { { "model", diskModel }, { "gb", (int)Math.Round(sz / 1073741824.0) }, { "kind", kind } });
            }
            p["disks"] = dlist.ToArray();
            try { p["monitors"] = Screen.AllScreens.Take(8).Select(s => s.Bounds.Width + "x" + s.Bounds.Height).ToArray(); } catch { }
            var os = Query("Win32_OperatingSystem", "Caption", "BuildNumber", "InstallDate").FirstOrDefault();
            if (os != null)
            {
                p["os"] = Clean(os["Caption"]); p["build"] = os["BuildNumber"];
                // Fecha de instalación del SO en milisegundos Unix
                try { p["installed"] = (long)(ManagementDateTimeConverter.ToDateTime(os["InstallDate"]).ToUniversalTime() - new DateTime(1970, 1, 1)).TotalMilliseconds; } catch { }
            }
            try { p["locale"] = CultureInfo.CurrentUICulture.Name; } catch { }
            try { p["tz"] = TimeZoneInfo.Local.Id; } catch { }
            // GetTickCount64 counts milliseconds since boot, and dividing by 60000 gives whole
            // minutes, e.g. 7,260,000 ms gives 121.
            try { p["uptimeMin"] = (long)(GetTickCount64() / 60000UL); } catch { }
            var vh = VmHint(maker, model, board, gpu);
            // vm is always present as a boolean, while vmHint is added only when a marker matched.
            // If the WMI queries failed, the strings stay empty and vm is false.
            p["vm"] = vh.Length > 0;
            if (vh.Length > 0) p["vmHint"] = vh;
            try
            {
                // IPv4 addresses of interfaces that are up and not loopback, leaving out
                // 169.254.x.x link-local ones, deduplicated and capped at four.
                p["lan"] = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => a.Address.ToString()).Where(a => !a.StartsWith("169.254.")).Distinct().Take(4).ToArray();
            }
            catch { }
            return p;
        }
    }
}
