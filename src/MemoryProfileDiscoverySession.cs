/*
 * Opens a read-only session on a running Ragexe client and pins its identity with four checks: the
 * process start time, the main module's base address, the module size and a SHA-256 hash of the
 * executable file. Those checks are run again around each operation. FindExact and SnapshotMaps
 * scan the mapped image in chunks and report offsets from the image base, and ReadString rereads
 * one such offset. Flows lists the process's established IPv4 TCP connections. The constructor
 * either finishes or disposes what it opened, and Dispose releases the handle and the Process
 * object.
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
    internal sealed class MemoryProfileDiscoverySession : IDisposable
    {
        private const uint ProcessVmRead = 0x0010;
        private const uint ProcessQueryLimitedInformation = 0x1000;
        /// <summary>
        /// Bytes per ReadProcessMemory call; both scans carry a tail of each chunk into the next so
        /// matches that span a boundary are still seen.
        /// </summary>
        private const int ReadChunk = 64 * 1024;
        private const long MaxImageSize = 256L * 1024L * 1024L;
        private const long MaxExecutableSize = 512L * 1024L * 1024L;
        private readonly Process process;
        private readonly string executablePath;
        /// <summary>
        /// UTC start ticks, so a different process that later reuses the same ID fails
        /// EnsureIdentity.
        /// </summary>
        private readonly long startTicks;
        /// <summary>
        /// Every rva or offset in this class is relative to this address.
        /// </summary>
        private readonly long imageBase;
        /// <summary>
        /// Not readonly so Dispose can zero it and close it only once.
        /// </summary>
        private IntPtr handle;

        public readonly int ProcessId;
        public readonly string Sha256;
        public readonly long ImageSize;

        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int processId);
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern bool ReadProcessMemory(IntPtr process, IntPtr address, byte[] buffer, UIntPtr size, out UIntPtr read);
        [DllImport("kernel32.dll", SetLastError=true)] private static extern bool CloseHandle(IntPtr handle);
        [DllImport("iphlpapi.dll", SetLastError=true)]
        private static extern uint GetExtendedTcpTable(IntPtr rows, ref int size, bool sort, int family, int tableClass, uint reserved);

        public static int[] FindTargets()
        {
            Process[] ps = Process.GetProcessesByName("Ragexe");
            // ToArray copies the IDs before the finally block disposes the Process objects.
            try { return ps.Select(p => p.Id).ToArray(); }
            finally { foreach (Process p in ps) p.Dispose(); }
        }

        public MemoryProfileDiscoverySession(int processId)
        {
            ProcessId = processId; process = Process.GetProcessById(processId);
            try
            {
                if (!string.Equals(process.ProcessName, "Ragexe", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("選択したプロセスはRagexe.exeではありません。");
                startTicks = process.StartTime.ToUniversalTime().Ticks;
                ProcessModule main = process.MainModule;
                if (main == null || !string.Equals(Path.GetFileName(main.FileName), "Ragexe.exe", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("ROクライアントの実行ファイルを確認できません。");
                executablePath = Path.GetFullPath(main.FileName); imageBase = main.BaseAddress.ToInt64(); ImageSize = main.ModuleMemorySize;
                // The lower bound of 65 keeps ImageSize-65 non-negative for the 65-byte window
                // used by SnapshotMaps and ReadString.
                if (ImageSize < 65 || ImageSize > MaxImageSize) throw new InvalidDataException("Ragexeイメージサイズが対応範囲外です。");
                Sha256 = HashExecutable(executablePath);
                // Asks only for query and memory-read rights.
                handle = OpenProcess(ProcessQueryLimitedInformation | ProcessVmRead, false, processId);
                if (handle == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "Ragexeを読み取れません。");
                // Confirms at once that the module and file still match the values just captured.
                Revalidate(true);
            } catch { Dispose(); throw; }
        }

        private static string HashExecutable(string path)
        {
            FileInfo info=new FileInfo(path);
            if(!info.Exists||info.Length<=0||info.Length>MaxExecutableSize)throw new InvalidDataException("Ragexe.exeのファイルサイズが対応範囲外です。");
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();
        }

        private void EnsureIdentity()
        {
            // A restarted client fails the start-time comparison even though its name and ID may
            // match.
            if (process==null || process.HasExited || process.StartTime.ToUniversalTime().Ticks!=startTicks) throw new InvalidOperationException("対象のROクライアントが終了または再起動しました。対象確認からやり直してください。");
        }

        /// <summary>
        /// Passing true rereads and hashes the whole file, so the scans pass false.
        /// </summary>
        public void Revalidate(bool checkFileHash)
        {
            EnsureIdentity();
            ProcessModule main=process.MainModule;
            if(main==null||!string.Equals(Path.GetFileName(main.FileName),"Ragexe.exe",StringComparison.OrdinalIgnoreCase)||main.BaseAddress.ToInt64()!=imageBase||main.ModuleMemorySize!=ImageSize)throw new InvalidOperationException("対象のRagexeイメージが変わりました。対象確認からやり直してください。");
            if(checkFileHash && !string.Equals(HashExecutable(executablePath),Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Ragexe.exeが更新されました。対象確認からやり直してください。");
        }

        public List<long> FindExact(string value)
        {
            // Accepts 1 to 64 printable ASCII characters.
            if(string.IsNullOrEmpty(value)||value.Length>64||value.Any(c=>c<32||c>126))throw new InvalidDataException("検索するワールド名・マップ名を確認してください。");
            Revalidate(false);
            // The needle ends with a zero byte, so a value only matches where its text is
            // terminated there. kept holds needle.Length+1 bytes, which is the needle plus the
            // byte before it for the zero check.
            byte[] needle=Encoding.ASCII.GetBytes(value+"\0"), buffer=new byte[ReadChunk], ov=new byte[ReadChunk+needle.Length+1], kept=new byte[needle.Length+1];
            int carry=0; long baseOffset=0; HashSet<long> hits=new HashSet<long>();
            while(baseOffset<ImageSize)
            {
                int size=(int)Math.Min(ReadChunk,ImageSize-baseOffset); UIntPtr read;
                bool ok=ReadProcessMemory(handle,new IntPtr(imageBase+baseOffset),buffer,new UIntPtr((uint)size),out read);
                // A failed or short read skips the chunk and drops the carry, so no match bridges
                // an unreadable gap.
                if(!ok||(long)read.ToUInt64()!=size){carry=0;baseOffset+=size;continue;}
                Array.Copy(kept,0,ov,0,carry); Array.Copy(buffer,0,ov,carry,size); int total=carry+size;
                int search=0;
                while(search<total)
                {
                    int found=Array.IndexOf(ov,needle[0],search,total-search);
                    if(found<0||found+needle.Length>total)break;
                    bool same=true;
                    for(int i=0;i<needle.Length;i++)if(ov[found+i]!=needle[i]){same=false;break;}
                    // ov starts carry bytes before baseOffset; for example baseOffset 65536, carry
                    // 9 and found 4 give at = 65531.
                    long at=baseOffset-carry+found;
                    // The match must start the image or follow a zero byte. The overlap region is
                    // searched twice, so the HashSet absorbs repeats. More than 4096 distinct hits
                    // throws.
                    if(same&&(at==0||(found>0&&ov[found-1]==0))&&at>=0&&at+needle.Length<=ImageSize){hits.Add(at);if(hits.Count>4096)throw new InvalidDataException("候補が多すぎます。別の現在値で絞り込んでください。");}
                    search=found+1;
                }
                carry=Math.Min(kept.Length,total); Array.Copy(ov,total-carry,kept,0,carry); baseOffset+=size;
            }
            // The check is repeated after the scan so results from a process that changed
            // meanwhile are rejected. Offsets are returned ascending.
            Revalidate(false); return hits.OrderBy(v=>v).ToList();
        }

        public Dictionary<long,string> SnapshotMaps(Action checkpoint=null)
        {
            Revalidate(false);
            Dictionary<long,string> result=new Dictionary<long,string>();
            // Room for one chunk plus a 66-byte carried tail.
            byte[] ov=new byte[ReadChunk+66]; int carry=0;
            // The lookarounds require a zero byte on both sides without including them, so a name
            // at offset 0 of the image is never matched.
            Regex nameExpr=new Regex("(?<=\\x00)[a-z0-9_@-]{1,32}(?:\\.gat)?(?=\\x00)",RegexOptions.CultureInvariant);
            for(long baseOffset=0;baseOffset<ImageSize;baseOffset+=ReadChunk)
            {
                // Runs before each chunk; an exception from it propagates and ends the scan.
                if(checkpoint!=null)checkpoint();
                int size=(int)Math.Min(ReadChunk,ImageSize-baseOffset); byte[] buffer=new byte[size]; UIntPtr read;
                bool ok=ReadProcessMemory(handle,new IntPtr(imageBase+baseOffset),buffer,new UIntPtr((uint)size),out read);
                // Drops the carry on a failed read; the for loop still advances by ReadChunk.
                if(!ok||(long)read.ToUInt64()!=size){carry=0;continue;}
                // ASCII decoding maps one byte to one char, so match.Index is a byte index into
                // ov. Bytes above 127 become '?', which the pattern rejects.
                Array.Copy(buffer,0,ov,carry,size); string text=Encoding.ASCII.GetString(ov,0,carry+size);
                foreach(Match match in nameExpr.Matches(text)) {
                    long at=baseOffset-carry+match.Index;
                    // Keys are image offsets, so overlap repeats overwrite the same entry. Offsets
                    // past ImageSize-65 are dropped so ReadString can read them. "prontera.gat" is
                    // stored as "prontera".
                    if(at>=0&&at<=ImageSize-65)result[at]=match.Value.EndsWith(".gat")?match.Value.Substring(0,match.Value.Length-4):match.Value;
                }
                if(result.Count>100000)throw new InvalidDataException("マップ文字列候補が多すぎます。");
                int total=carry+size; carry=Math.Min(66,total); Array.Copy(ov,total-carry,ov,0,carry);
            }
            return result;
        }

        public HashSet<string> Flows()
        {
            EnsureIdentity(); HashSet<string> result=new HashSet<string>(StringComparer.Ordinal); int size=0;
            // The first call with no buffer only reports the needed size. Family 2 is AF_INET and
            // class 5 is the owner-PID table of all connections.
            GetExtendedTcpTable(IntPtr.Zero,ref size,false,2,5,0);
            if(size<4||size>4*1024*1024)throw new InvalidDataException("TCP所有者一覧が不正です。");
            IntPtr table=Marshal.AllocHGlobal(size);
            try
            {
                // A nonzero result, including when the table grew between the two calls, throws.
                if(GetExtendedTcpTable(table,ref size,false,2,5,0)!=0)throw new InvalidOperationException("TCP所有者を取得できません。");
                // The table is a 4-byte count followed by 24-byte rows of state, local address,
                // local port, remote address, remote port and owner PID.
                int count=Marshal.ReadInt32(table); const int row=24;
                // Rejects a count that the buffer cannot hold.
                if(count<0||count>(size-4)/row)throw new InvalidDataException();
                for(int i=0;i<count;i++)
                {
                    int offset=4+i*row;
                    int owner=Marshal.ReadInt32(table,offset+20), state=Marshal.ReadInt32(table,offset);
                    // State 5 is an established connection.
                    if(owner!=process.Id||state!=5)continue;
                    string local=new IPAddress(BitConverter.GetBytes(Marshal.ReadInt32(table,offset+4))).ToString();
                    string remote=new IPAddress(BitConverter.GetBytes(Marshal.ReadInt32(table,offset+12))).ToString();
                    byte[] l=BitConverter.GetBytes(Marshal.ReadInt32(table,offset+8)), r=BitConverter.GetBytes(Marshal.ReadInt32(table,offset+16));
                    // Ports are in network byte order in the low bytes, so port 4500 is stored as
                    // 0x11,0x94 and rebuilt as (0x11<<8)|0x94 = 4500.
                    string a=local+":"+((ushort)((l[0]<<8)|l[1])), b=remote+":"+((ushort)((r[0]<<8)|r[1]));
                    // Both directions are added, so "local:port>remote:port" and its reverse are
                    // present.
                    result.Add(a+">"+b); result.Add(b+">"+a);
                }
            }
            finally { Marshal.FreeHGlobal(table); }
            // The check is repeated so the list is known to belong to the same process.
            EnsureIdentity(); return result;
        }

        public string ReadString(long rva)
        {
            if(rva<0||rva>ImageSize-65)throw new InvalidDataException("候補位置がRagexeイメージ範囲外です。");
            byte[] value=new byte[65]; UIntPtr read;
            if(!ReadProcessMemory(handle,new IntPtr(imageBase+rva),value,new UIntPtr((uint)value.Length),out read)||(long)read.ToUInt64()!=value.Length)throw new Win32Exception(Marshal.GetLastWin32Error(),"候補位置を読み取れません。");
            // A zero is required at index 1 to 64, which limits strings to 1 to 64 bytes, and any
            // byte above 127 is refused.
            int end=Array.IndexOf(value,(byte)0); if(end<=0||value.Take(end).Any(b=>b>127))throw new InvalidDataException("候補位置に有効な文字列がありません。");
            return Encoding.ASCII.GetString(value,0,end);
        }

        /// <summary>
        /// Can be called repeatedly; the handle is closed only while nonzero.
        /// </summary>
        public void Dispose() { if(handle!=IntPtr.Zero){CloseHandle(handle);handle=IntPtr.Zero;} if(process!=null)process.Dispose(); }
    }
}
