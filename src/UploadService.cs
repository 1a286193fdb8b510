/*
 * Sends saved JSON records from the local outbox to a fixed HTTPS endpoint, one file at a time in
 * ordinal name order, and reports progress in the 90–100 percent range. Each record has a sidecar
 * retry file that holds its enqueue time, its attempt count and a flag that stops automatic
 * resending. The count is saved before every POST, so attempts survive a crash. A record is
 * deleted only when a 2xx reply echoes its submission_id with an accepted or duplicate status.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace RoShopWatcher.Client
{
    /// <summary>
    /// One progress update: percent complete, a message for the user, and whether this update marks
    /// a record the server accepted.
    /// </summary>
    internal sealed class UploadProgress
    {
        public int Percent;
        public string Message;
        public bool ServerAccepted;
        public UploadProgress(int percent, string message, bool serverAccepted = false)
        {
            Percent = percent;
            Message = message;
            ServerAccepted = serverAccepted;
        }
    }
    internal sealed class UploadService
    {
        /// <summary>
        /// Stored as JSON in each record's sidecar file; a record without a sidecar starts from its
        /// last write time with zero attempts.
        /// </summary>
        private sealed class RetryState
        {
            public DateTime EnqueuedUtc { get; set; }
            public int Attempts { get; set; }
            public bool AutomaticBlocked { get; set; }
        }
        public async Task SendPending(ClientSettings settings, bool manual, IProgress<UploadProgress> progress,
                                      CancellationToken stop)
        {
            Uri endpoint = SafeEndpoint("https://uploads.example/roshopwatcher/", "submit_v11.php");
            Directory.CreateDirectory(LocalOutbox.DefaultDirectory);
            // Sidecars are named pending-….json.retry.json, which also matches the pattern, so
            // they are filtered out here.
            string[] files = Directory.GetFiles(LocalOutbox.DefaultDirectory, "pending-*.json")
                .Where(p => !p.EndsWith(".retry.json", StringComparison.OrdinalIgnoreCase)).ToArray();
            Array.Sort(files, StringComparer.Ordinal);
            int sent = 0; bool sawServerFailure = false;

            foreach (string file in files)
            {
                stop.ThrowIfCancellationRequested();
                string retryFile = file + ".retry.json";
                JavaScriptSerializer ser = new JavaScriptSerializer();
                RetryState retry = File.Exists(retryFile)
                    ? ser.Deserialize<RetryState>(File.ReadAllText(retryFile, Encoding.UTF8))
                    : new RetryState { EnqueuedUtc = File.GetLastWriteTimeUtc(file) };
                if (manual) { retry.Attempts = 0; retry.AutomaticBlocked = false; }
                // Automatic runs skip records queued more than 7 days ago, tried 3 times, or
                // blocked after a 4xx. With AutoRetry off they also skip any record already tried,
                // so that setting allows one automatic attempt per record.
                if (!manual && (retry.EnqueuedUtc < DateTime.UtcNow.AddDays(-7)
                    || retry.Attempts >= 3 || retry.AutomaticBlocked
                    || (!settings.AutoRetry && retry.Attempts > 0))) continue;

                byte[] raw = File.ReadAllBytes(file);
                // Records over the outbox's 5 MiB file cap are skipped, which matches
                // MaxJsonLength below.
                if (raw.Length > LocalOutbox.MaximumBytesPerFile) continue;
                JavaScriptSerializer savedSerializer = new JavaScriptSerializer { MaxJsonLength = LocalOutbox.MaximumBytesPerFile };
                var decodedSavedData = savedSerializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(Encoding.UTF8.GetString(raw));
                string submissionId = Convert.ToString(decodedSavedData["submission_id"], CultureInfo.InvariantCulture);
                for (int postAttempt = 0; postAttempt < 3; postAttempt++)
                {
                    // A manual run resets Attempts to 0 and so gets up to three POSTs; an
                    // automatic run gets only what remains of the three.
                    if (retry.Attempts >= 3) break;
                    if (!manual && retry.EnqueuedUtc < DateTime.UtcNow.AddDays(-7)) break;
                    // Set once any POST is attempted; at the end it separates records that were
                    // tried and failed from runs where every record was skipped.
                    sawServerFailure = true;
                    retry.Attempts++;
                    AtomicFile.Write(retryFile, ser.Serialize(retry));
                    stop.ThrowIfCancellationRequested();
                    // Percent moves from 90 toward 99 as records are accepted: with 4 files and 1
                    // sent, 90 + 1*9/4 = 92.
                    progress.Report(new UploadProgress(90 + (files.Length == 0 ? 0 : sent * 9 / files.Length),
                        "送信中 " + (sent + 1) + "/" + files.Length));

                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(endpoint);
                    req.Method = "POST"; req.ContentType = "application/json; charset=utf-8";
                    req.Accept = "application/json"; req.AllowAutoRedirect = false;
                    req.Timeout = 30000; req.ReadWriteTimeout = 30000;
                    req.ContentLength = raw.Length;
                    int code = 0; string body = "", retryAfter = null;
                    // The linked source cancels after 30 s or when stop fires, and its
                    // registration aborts the request, which surfaces as a WebException.
                    using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(stop))
                    using (timeout.Token.Register(req.Abort))
                    {
                        timeout.CancelAfter(30000);
                        HttpWebResponse errorResponse = null;
                        try
                        {
                            using (Stream requestStream = await req.GetRequestStreamAsync())
                                await requestStream.WriteAsync(raw, 0, raw.Length, stop);
                            using (HttpWebResponse response = (HttpWebResponse)await req.GetResponseAsync())
                            {
                                code = (int)response.StatusCode; retryAfter = response.Headers["Retry-After"];
                                body = await ReadBounded(response, stop);
                            }
                        }
                        catch (WebException ex)
                        {
                            // A caller cancellation is rethrown here. A 30 s abort or a network
                            // error leaves code at 0, and error statuses come through the
                            // exception's Response.
                            stop.ThrowIfCancellationRequested();
                            errorResponse = ex.Response as HttpWebResponse;
                        }
                        if (errorResponse != null)
                            using (errorResponse)
                            {
                                code = (int)errorResponse.StatusCode; retryAfter = errorResponse.Headers["Retry-After"];
                                body = await ReadBounded(errorResponse, stop);
                            }
                    }
                    bool rowAccepted = false;
                    // Malformed JSON or a missing key leaves rowAccepted false, so the reply is
                    // handled like a failed send.
                    if (code >= 200 && code < 300)
                    {
                        try
                        {
                            var data = savedSerializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(body);
                            string status = Convert.ToString(data["status"]);
                            rowAccepted = data.ContainsKey("ok") && data["ok"] is bool
                                && (bool)data["ok"] && Convert.ToString(data["submission_id"]) == submissionId
                                && (status == "accepted" || status == "duplicate_submission");
                        }
                        catch (ArgumentException) { }
                        catch (System.Collections.Generic.KeyNotFoundException) { }
                    }
                    if (rowAccepted)
                    {
                        // The record and its sidecar are removed only after the server has
                        // confirmed this exact submission_id.
                        File.Delete(file);
                        if (File.Exists(retryFile)) File.Delete(retryFile);
                        sent++;
                        progress.Report(new UploadProgress(90 + sent * 9 / files.Length, "受付完了 " + sent + "/" + files.Length, true));
                        break;
                    }
                    // A 4xx blocks automatic resending of this record until a manual run clears
                    // the flag.
                    if (code >= 400 && code < 500) { retry.AutomaticBlocked = true; AtomicFile.Write(retryFile, ser.Serialize(retry)); }
                    string userMessage = code >= 400 && code < 500
                        ? "エラー（HTTP " + code + "）。同じ内容は自動再送しません。設定または送信内容を確認してください。データは保存されています。"
                        : code == 0
                            ? "サーバーから応答がありません。未送信データを保存しました。再送してください。"
                            : "サーバーで一時的なエラーが発生しました（HTTP " + code + "）。未送信データを保存しました。再送してください。";
                    // Only no reply, 500, 502 and 503 are retried within this run; any other
                    // status stops the loop with its message.
                    bool safeToRetry = code == 0 || code == 500 || code == 502 || code == 503;
                    if (!settings.AutoRetry || !safeToRetry || retry.Attempts >= 3)
                    {
                        progress.Report(new UploadProgress(90, userMessage));
                        break;
                    }
                    // Waits 10 s before the second POST and 20 s before the third. A 503
                    // Retry-After given in seconds or as a date can only lengthen the wait: "45"
                    // gives 45 s, while a date 5 s away still gives 10 s.
                    int delay = postAttempt == 0 ? 10 : 20;
                    if (code == 503 && int.TryParse(retryAfter, out int serverDelay)) delay = Math.Max(delay, serverDelay);
                    else if (code == 503 && DateTime.TryParse(retryAfter, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal, out DateTime serverDate))
                        delay = Math.Max(delay, (int)Math.Ceiling((serverDate - DateTime.UtcNow).TotalSeconds));
                    progress.Report(new UploadProgress(90,
                        delay + "秒後に再送します（" + (postAttempt + 2) + "/3）。"));
                    await Task.Delay(TimeSpan.FromSeconds(delay), stop);
                }
            }
            // If records remain unsent and none was attempted, the user is told automatic
            // resending is stopped. If attempts were made and all of them failed, the last error
            // message stays as the final report.
            if (files.Length == 0) progress.Report(new UploadProgress(100, "未送信データはありません。"));
            else if (sent == files.Length) progress.Report(new UploadProgress(100, "送信完了（" + sent + "/" + files.Length + "をサーバーが受け付けました）"));
            else if (sent > 0) progress.Report(new UploadProgress(99, "一部のデータを送信できませんでした。［今すぐ再送］してください。"));
            else if (!sawServerFailure) progress.Report(new UploadProgress(90, "保存済みの未送信データは自動再送を停止しています。［今すぐ再送］してください。"));
        }
        /// <summary>
        /// Reads in 4 KiB chunks and throws InvalidDataException before the total would pass 64
        /// KiB; that exception propagates out of SendPending.
        /// </summary>
        private static async Task<string> ReadBounded(HttpWebResponse response, CancellationToken stop)
        {
            using (Stream input = response.GetResponseStream())
            using (MemoryStream output = new MemoryStream())
            {
                byte[] buffer = new byte[4096]; int read;
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, stop)) > 0)
                {
                    if (output.Length + read > 65536) throw new InvalidDataException("サーバー応答が大きすぎます。");
                    output.Write(buffer, 0, read);
                }
                return Encoding.UTF8.GetString(output.ToArray());
            }
        }
        /// <summary>
        /// Appending exactly one slash makes the relative name resolve inside the base path instead
        /// of replacing its last segment. Bases that are not HTTPS, or that carry user info, are
        /// rejected.
        /// </summary>
        internal static Uri SafeEndpoint(string baseUrl, string relative)
        {
            Uri baseUri;
            if (!Uri.TryCreate(baseUrl.TrimEnd('/') + "/", UriKind.Absolute, out baseUri)
                    || baseUri.Scheme != Uri.UriSchemeHttps
                    || !string.IsNullOrEmpty(baseUri.UserInfo))
                throw new InvalidDataException("接続先はHTTPSのURLを指定してください。");
            return new Uri(baseUri, relative);
        }
    }
}
