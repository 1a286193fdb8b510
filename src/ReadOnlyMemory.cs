/*
 * Attaches read-only to the single running Ragexe process and samples its world name, map name and
 * established IPv4 TCP connections. The constructor records start time, main-module base, size and
 * SHA-256, then opens a handle. Sample requires a MemoryProfile matching that hash and size. It
 * reads NUL-terminated ASCII strings at the profile's RVAs and validates them. The reads are
 * bracketed by two connection snapshots and two identity checks, so a result is returned only if
 * the process and its connections stayed the same throughout. Dispose releases the handle and the
 * Process object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
namespace RoShopWatcher.Client
{
    /// <summary>
    /// Pid and StartTicks together identify one process instance. Flows holds each connection in
    /// both directions as "addr:port&gt;addr:port".
    /// </summary>
    internal sealed class MemorySample
    {
        public DateTime AtUtc;
        public int Pid;
        public long StartTicks;
        public string World;
        public string Map;
        public HashSet<string> Flows;
    }
    internal sealed class ReadOnlyMemory : IDisposable
    {
        private readonly Process process;
        private IntPtr handle;
        /// <summary>
        /// A world read from memory must equal one of these names exactly.
        /// </summary>
        internal static readonly string[] Worlds = { "Breidablik", "Noatun", "Urdr", "Lif", "Mimir", "Olrun", "Sigrun", "Alvitr", "Hervor", "Idavoll", "Trudr", "Frigg", "Gimle", "Radgrid", "Vali" };
        /// <summary>
        /// start is the process start time in UTC ticks, compared later to detect a different
        /// process reusing the pid.
        /// </summary>
        private readonly long imageBase, start;
        public readonly string Sha256;
        public readonly long ImageSize;
        public ReadOnlyMemory()
        {
            var found = Process.GetProcessesByName("Ragexe");
            // Zero matches or several matches both fail; the Process objects are disposed before
            // throwing.
            if (found.Length != 1) { foreach (var item in found) item.Dispose(); throw new InvalidOperationException("ROを1つ起動した状態で操作してください。"); }
            process = found[0];
            try
            {
                start = process.StartTime.ToUniversalTime().Ticks;
                var module = process.MainModule;
                imageBase = module.BaseAddress.ToInt64();
                ImageSize = module.ModuleMemorySize;
                using (var image = File.OpenRead(module.FileName))
                using (var d = SHA256.Create()) Sha256 = BitConverter.ToString(d.ComputeHash(image)).Replace("-", "").ToLowerInvariant();
                // 0x1010 is PROCESS_QUERY_LIMITED_INFORMATION | PROCESS_VM_READ, so the handle can
                // read but not write.
                handle = OpenProcess(0x1010, false, process.Id);
                if (handle == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "ro_memory_open_failed");
            }
            catch { Dispose(); throw; }
        }
        private void Identity()
        {
            if (process.HasExited || process.StartTime.ToUniversalTime().Ticks != start) throw new InvalidOperationException("対象ROが終了しました。");
        }
        private string Text(long rva)
        {
            // Each read takes 65 bytes from imageBase + rva, so rva may be at most ImageSize - 65
            // to keep the read inside the image.
            if (rva < 0 || rva > ImageSize - 65) throw new InvalidDataException("RVAが範囲外です。");
            var buffer = new byte[65];
            UIntPtr read;
            if (!ReadProcessMemory(handle, new IntPtr(imageBase + rva), buffer, (UIntPtr)65, out read) || read.ToUInt64() != 65) throw new Win32Exception(Marshal.GetLastWin32Error(), "ro_memory_read_failed");
            var end = Array.IndexOf(buffer, (byte)0);
            // A NUL must appear within the 65 bytes with at least one character before it, so
            // accepted strings are 1 to 64 ASCII characters. No NUL (-1) or an empty string (0)
            // both fail.
            if (end <= 0 || buffer.Take(end).Any(b => b > 127)) throw new InvalidDataException("文字列を確認できません。");
            return Encoding.ASCII.GetString(buffer, 0, end);
        }
        public MemorySample Sample(MemoryProfile profile)
        {
            Identity(); CompatibilityProfiles.Validate(profile);
            if (!string.Equals(profile.Sha256, Sha256, StringComparison.OrdinalIgnoreCase) || profile.ImageSize != ImageSize) throw new InvalidDataException("対象SHA-256が一致しません。");
            // Snapshot taken before the reads, compared with one taken after them.
            var before = Flows();
            var worlds = profile.WorldRvas.Select(r => Text(CompatibilityProfiles.Rva(r))).ToArray();
            var map = Text(CompatibilityProfiles.Rva(profile.MapRva));
            // Every world RVA must yield the same string, and that string must be a known world.
            if (worlds.Distinct().Count() != 1 || !Worlds.Contains(worlds[0])) throw new InvalidDataException("サーバーを確認できません。");
            map = map.EndsWith(".gat", StringComparison.OrdinalIgnoreCase) ? map.Substring(0, map.Length - 4) : map;
            // The pattern is case-sensitive, so a map name containing uppercase letters is
            // rejected.
            if (!Regex.IsMatch(map, "^[a-z0-9_@-]{1,32}$")) throw new InvalidDataException("マップを確認できません。");
            var after = Flows(); Identity();
            // An empty connection set also fails, so at least one established connection is
            // required.
            if (!before.SetEquals(after) || before.Count == 0) throw new InvalidOperationException("TCP所有者が安定していません。");
            return new MemorySample { AtUtc = DateTime.UtcNow, Pid = process.Id, StartTicks = start, World = worlds[0], Map = map, Flows = after };
        }
        private HashSet<string> Flows()
        {
            var result = new HashSet<string>(StringComparer.Ordinal);
            // The first call passes no buffer to learn the required size. Family 2 is AF_INET and
            // class 5 is TCP_TABLE_OWNER_PID_ALL. Sizes above 4 MiB are refused.
            var size = 0; GetExtendedTcpTable(IntPtr.Zero, ref size, false, 2, 5, 0);
            if (size < 4 || size > 4194304) throw new InvalidDataException("TCP所有者一覧が不正です。");
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                if (GetExtendedTcpTable(buffer, ref size, false, 2, 5, 0) != 0) throw new InvalidOperationException("TCP所有者を取得できません。");
                int count = Marshal.ReadInt32(buffer);
                // The count must fit in the buffer after the 4-byte header at 24 bytes per row.
                if (count < 0 || count > (size - 4) / 24) throw new InvalidDataException();
                for (int i = 0; i < count; i++)
                {
                    var row = 4 + i * 24;
                    // Row fields are state, local address, local port, remote address, remote port
                    // and owning pid. State 5 is ESTABLISHED.
                    if (Marshal.ReadInt32(buffer, row + 20) != process.Id || Marshal.ReadInt32(buffer, row) != 5) continue;
                    var localAddress = new IPAddress(BitConverter.GetBytes(Marshal.ReadInt32(buffer, row + 4))).ToString();
                    var remoteAddress = new IPAddress(BitConverter.GetBytes(Marshal.ReadInt32(buffer, row + 12))).ToString();
                    var lp = BitConverter.GetBytes(Marshal.ReadInt32(buffer, row + 8));
                    var rp = BitConverter.GetBytes(Marshal.ReadInt32(buffer, row + 16));
                    // Ports sit in network byte order in the low two bytes; bytes 0x1A, 0x0B give
                    // 0x1A0B = 6667.
                    var local = localAddress + ":" + ((lp[0] << 8) | lp[1]);
                    var remote = remoteAddress + ":" + ((rp[0] << 8) | rp[1]);
                    // Both orientations are stored so a lookup matches whichever end is written
                    // first.
                    result.Add(local + ">" + remote); result.Add(remote + ">" + local);
                }
            }
            finally { Marshal.FreeHGlobal(buffer); }
            return result;
        }
        /// <summary>
        /// The handle is zeroed after closing, so repeated calls close it only once.
        /// </summary>
        public void Dispose() { if (handle != IntPtr.Zero) { CloseHandle(handle); handle = IntPtr.Zero; } if (process != null) process.Dispose(); }
        [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint flags, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool ReadProcessMemory(IntPtr process, IntPtr address, byte[] buffer, UIntPtr size, out UIntPtr read);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
        [DllImport("iphlpapi.dll", SetLastError = true)] private static extern uint GetExtendedTcpTable(IntPtr rows, ref int size, bool sort, int family, int tableClass, uint reserved);
    }
}
