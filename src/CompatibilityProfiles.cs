/*
 * Finds the memory-layout profile that matches a target image's SHA-256 and size, and keeps a
 * signed copy of the official profile on disk. Load tries a local override first and then the
 * official file, which must pass Ed25519 verification in VerifySigned. Validate checks every
 * profile, whichever file it came from. Update downloads a new official profile within a deadline,
 * verifies it, and only then replaces official.json on disk, so the next Load picks it up.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace RoShopWatcher.Client
{
    internal static class CompatibilityProfiles
    {
        /// <summary>
        /// Used both as the request timeouts and as the overall deadline passed to
        /// WithDownloadDeadline.
        /// </summary>
        internal const int DownloadTimeoutMilliseconds = 15000;
        /// <summary>
        /// Property names match the JSON keys of the signed envelope, so the serializer can bind
        /// them directly.
        /// </summary>
        private sealed class SignedProfile { public string payload_base64 { get; set; } public string signature_base64 { get; set; } }
        /// <summary>
        /// MaxJsonLength limits the JSON text to 65536 characters, which matches the byte cap in
        /// ReadDownload.
        /// </summary>
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer Json = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 65536 };
        public static string DirectoryPath { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "profiles"); } }
        /// <summary>
        /// Accepts only 0x followed by 1 to 8 hex digits, so the result is at most 0xFFFFFFFF and
        /// fits a long; for example "0x1A2B" gives 6699.
        /// </summary>
        public static long Rva(string value)
        {
            if (value == null || !Regex.IsMatch(value, "^0x[0-9a-fA-F]{1,8}$")) throw new InvalidDataException("メモリ位置の形式が正しくありません。");
            return Convert.ToInt64(value.Substring(2), 16);
        }

        public static void Validate(MemoryProfile p)
        {
            // A null MapRva is not checked here but fails inside Rva with the same exception type.
            if (p == null || p.Sha256 == null || !Regex.IsMatch(p.Sha256, "^[0-9a-fA-F]{64}$") || p.ImageSize <= 0 || p.ImageSize > int.MaxValue || p.WorldRvas == null || p.WorldRvas.Length < 1 || p.WorldRvas.Length > 4) throw new InvalidDataException("対応情報の形式が正しくありません。");
            // Each address must leave 65 bytes of the image after it: with ImageSize 4096 the
            // largest allowed value is 4031, so 0xFC0 (4032) is rejected.
            foreach (var value in p.WorldRvas.Concat(new[] { p.MapRva })) if (Rva(value) > p.ImageSize - 65) throw new InvalidDataException("メモリ位置が対象イメージの範囲外です。");
        }

        public static MemoryProfile Load(string sha, long size)
        {
            // The order sets precedence: a matching local override wins over the signed official
            // file. Only official.json goes through signature checking.
            foreach (var name in new[] { "local-override.json", "official.json" })
            {
                var path = Path.Combine(DirectoryPath, name);
                if (!File.Exists(path)) continue;
                try
                {
                    // Files over 64 KB are skipped without being read.
                    if (new FileInfo(path).Length > 64 * 1024) continue;
                    var text = File.ReadAllText(path, System.Text.Encoding.UTF8);
                    var parsed = name == "official.json" ? VerifySigned(text) : Json.Deserialize<MemoryProfile>(text);
                    Validate(parsed);
                    // A profile that is valid but belongs to a different image is skipped. If
                    // neither file matches, the method returns null.
                    if (parsed.ImageSize == size && string.Equals(parsed.Sha256, sha, StringComparison.OrdinalIgnoreCase)) return parsed;
                }
                // Invalid data in one file must not prevent falling back to the next file.
                catch (ArgumentException) { }
                catch (InvalidDataException) { }
                catch (InvalidOperationException) { }
                catch (InvalidCastException) { }
                catch (FormatException) { }
            }
            return null;
        }

        internal static MemoryProfile VerifySigned(string text)
        {
            string key;
            // The key is a 64-hex-character embedded resource, giving 32 bytes. A missing or
            // malformed key rejects every signed profile.
            using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("RoShopWatcher.Client.profile-public-key.txt"))
            {
                if (resource == null) throw new InvalidDataException("公開鍵が未設定です。");
                using (var reader = new StreamReader(resource)) key = reader.ReadToEnd().Trim();
            }
            if (!Regex.IsMatch(key, "^[a-fA-F0-9]{64}$")) throw new InvalidDataException("公開鍵が未設定です。");
            var envelope = Json.Deserialize<SignedProfile>(text);
            var payload = Convert.FromBase64String(envelope.payload_base64);
            var signature = Convert.FromBase64String(envelope.signature_base64);
            var publicKey = Enumerable.Range(0, 32).Select(i => Convert.ToByte(key.Substring(i * 2, 2), 16)).ToArray();
            // The signature covers the raw decoded payload bytes. Those bytes are parsed only
            // after verification succeeds.
            if (!Ed25519Verifier.Verify(publicKey, payload, signature)) throw new InvalidDataException("署名を確認できません。");
            var parsed = Json.Deserialize<MemoryProfile>(System.Text.Encoding.UTF8.GetString(payload));
            Validate(parsed);
            return parsed;
        }

        private static void ObserveLateFailure(Task pending)
        {
            // The caller defines the displayed result. Observing the loser here prevents task exception leakage.
            pending.ContinueWith(t => { var ignored = t.Exception; }, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        public static async Task Update(Action<string> status, CancellationToken stop)
        {
            using (var keySource = Assembly.GetExecutingAssembly().GetManifestResourceStream("RoShopWatcher.Client.profile-public-key.txt"))
            {
                if (keySource == null) { status("公式対応情報の公開鍵が未設定です。ローカル対応情報を使用します。"); return; }
                // Checking the key before any network access avoids downloading a file that could
                // never be verified.
                using (var reader = new StreamReader(keySource)) if (!Regex.IsMatch(reader.ReadToEnd().Trim(), "^[a-fA-F0-9]{64}$")) { status("公式対応情報の公開鍵が未設定です。ローカル対応情報を使用します。"); return; }
            }
            // Makes up to three attempts, waiting 20 seconds after the first and second failures
            // only. A user cancellation ends the loop; any other failure leads to a retry.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                stop.ThrowIfCancellationRequested();
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(UploadService.SafeEndpoint("https://shop-profiles.example/roshopwatcher/", "profiles/current.json"));
                    // With redirects disabled, a redirect response does not count as success and
                    // leads to a retry.
                    request.AllowAutoRedirect = false; request.Timeout = DownloadTimeoutMilliseconds; request.ReadWriteTimeout = DownloadTimeoutMilliseconds;
                    var downloaded = await WithDownloadDeadline(
                        async token => {
                            using (var response = (HttpWebResponse)await request.GetResponseAsync())
                            using (var input = response.GetResponseStream()) return await ReadDownload(input, token);
                        },
                        request.Abort, stop, DownloadTimeoutMilliseconds);
                    // Verifying before writing means a bad download never replaces the existing
                    // official.json. Load verifies the saved envelope again when it reads it.
                    stop.ThrowIfCancellationRequested(); VerifySigned(downloaded);
                    Directory.CreateDirectory(DirectoryPath); AtomicFile.Write(Path.Combine(DirectoryPath, "official.json"), downloaded);
                    status("対応情報を確認しました。次の測定開始時に読み込みます。"); return;
                }
                catch (Exception) { stop.ThrowIfCancellationRequested(); }
                if (attempt < 2) await Task.Delay(20000, stop);
            }
            status("最新のメモリ対応情報を取得できませんでした。サイトから最新版をダウンロードしてください。");
        }

        // This deadline covers connect, TLS, headers and the download. Abort handles the ordinary TLS
        // or HTTP hang; pinned Task.Run keeps a completion path if an older request API blocks in internal cleanup.
        internal static async Task<string> WithDownloadDeadline(Func<CancellationToken, Task<string>> download, Action abort, CancellationToken stop, int milliseconds)
        {
            // The linked source is cancelled either by the user's stop token or by the timer. The
            // registration calls abort in both cases.
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop))
            using (var registration = deadline.Token.Register(abort))
            {
                deadline.CancelAfter(milliseconds);
                try
                {
                    var work = Task.Run(() => download(deadline.Token), deadline.Token);
                    // The infinite delay ends only when the deadline token is cancelled, so
                    // WhenAny returns it exactly when time runs out or the user stops first.
                    var completed = await Task.WhenAny(work, Task.Delay(Timeout.Infinite, deadline.Token));
                    if (!ReferenceEquals(completed, work)) { ObserveLateFailure(work); deadline.Token.ThrowIfCancellationRequested(); }
                    string value = await work;
                    // A download that finishes just as the deadline fires is still treated as
                    // cancelled.
                    deadline.Token.ThrowIfCancellationRequested();
                    return value;
                }
                // Keep user cancellation separate from the download deadline.
                catch (Exception) { if (deadline.IsCancellationRequested) abort(); stop.ThrowIfCancellationRequested(); if (deadline.IsCancellationRequested) throw new TimeoutException("profile_download_timeout"); throw; }
            }
        }

        internal static async Task<string> ReadDownload(Stream input, CancellationToken stop)
        {
            using (var content = new MemoryStream())
            {
                var buffer = new byte[4096]; int read;
                // The cap allows exactly 65536 bytes. After sixteen full 4096-byte reads, one more
                // byte throws.
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, stop)) > 0) { stop.ThrowIfCancellationRequested(); if (content.Length + read > 65536) throw new InvalidDataException("対応情報が大きすぎます。"); content.Write(buffer, 0, read); }
                // Decoding after the whole body is buffered keeps multibyte UTF-8 characters that
                // span chunk boundaries intact.
                return System.Text.Encoding.UTF8.GetString(content.ToArray());
            }
        }
    }
}
