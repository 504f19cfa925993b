/*
 * Shared types for the guard. GuardState names five states. AuthInfo holds the account as the
 * server reports it, and its defaults read as logged out. Sig holds one server rule. Native
 * declares the Win32 calls for walking top-level windows, resolving a process's image path,
 * detecting a debugger, and listing loaded modules and kernel drivers.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace BradeZo
{
    public enum GuardState { Starting, Active, Reconnecting, Error, Banned }

    /// <summary>
    /// The player's account as the server reports it. A new instance is the logged-out default.
    /// </summary>
    public sealed class AuthInfo
    {
        public bool Required, Available;
        /// <summary>
        /// State starts as "login", so Ok stays false until the server sends exactly "ok"; UserId
        /// starts empty, so LoggedIn is false until a user id arrives.
        /// </summary>
        public string State = "login", Message = "", Device = "", Role = "Ciudadano";
        public string UserId = "", UserName = "", UserTag = "", AvatarUrl = "";
        /// <summary>The server reports a linked user.</summary>
        public bool LoggedIn { get { return UserId.Length > 0; } }
        /// <summary>The account state lets the player connect.</summary>
        public bool Ok { get { return State == "ok"; } }
    }

    /// <summary>
    /// One server rule. Re is the glob compiled by LoadSignatures; null for "hash" rules.
    /// </summary>
    public sealed class Sig
    {
        public string Kind, Pattern, Action, Label;
        public System.Text.RegularExpressions.Regex Re;
    }

    internal static class Native
    {
        /// <summary>
        /// Callback for EnumWindows; returning false stops the enumeration early, and true moves on
        /// to the next top-level window.
        /// </summary>
        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
        [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
        /// <summary>
        /// max counts the terminating null, so a buffer for GetWindowTextLength(h) characters needs
        /// that length plus one.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowText(IntPtr hWnd, StringBuilder s, int max);
        [DllImport("user32.dll")] public static extern int GetWindowTextLength(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);

        [DllImport("kernel32.dll")] public static extern IntPtr OpenProcess(int access, bool inherit, int pid);
        [DllImport("kernel32.dll")] public static extern bool CloseHandle(IntPtr h);
        /// <summary>
        /// size goes in as the buffer capacity in characters and comes back as the number of
        /// characters written.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder s, ref int size);

        // ---- anti-depuración ----
        [DllImport("kernel32.dll")] public static extern bool IsDebuggerPresent();
        /// <summary>
        /// The answer comes back through present; the return value only tells whether the query
        /// itself succeeded.
        /// </summary>
        [DllImport("kernel32.dll")] public static extern bool CheckRemoteDebuggerPresent(IntPtr h, ref bool present);

        // ---- módulos cargados y controladores ----
        [DllImport("psapi.dll")] public static extern bool EnumProcessModulesEx(IntPtr h, [Out] IntPtr[] mods, uint cb, out uint needed, uint filter);
        [DllImport("psapi.dll", CharSet = CharSet.Unicode)] public static extern uint GetModuleFileNameEx(IntPtr h, IntPtr mod, StringBuilder s, int size);
        /// <summary>
        /// cb and needed are byte counts; when needed exceeds cb, the array was too small and the
        /// call has to be repeated with a larger one.
        /// </summary>
        [DllImport("psapi.dll")] public static extern bool EnumDeviceDrivers([Out] IntPtr[] bases, uint cb, out uint needed);
        [DllImport("psapi.dll", CharSet = CharSet.Unicode)] public static extern uint GetDeviceDriverBaseName(IntPtr imageBase, StringBuilder s, int size);
    }
}
