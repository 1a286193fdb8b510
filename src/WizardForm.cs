/*
 * Guides the user through attaching to a running game client, finding the memory addresses that
 * hold the selected world name and the current map, and saving them as a per-PC JSON profile. The
 * form's Load event refreshes the list of target processes. Attaching creates a
 * MemoryProfileDiscoverySession, which every later read goes through. A scan first finds the
 * addresses of the world string, then runs MemoryCaptureHelper.DiscoverProfile on a worker thread,
 * whose callbacks post progress back to the UI thread. Saving rereads both addresses before it
 * serializes anything. The busy flag keeps refresh, attach and scan from overlapping, and a close
 * or save asked for during a scan is held until the scan's finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RoShopWatcher.Client {
    internal sealed class WizardForm : Form {
        /// <summary>
        /// World names offered in worldBox. The selected name is searched for as it stands by
        /// FindExact, and at save time it is compared by ordinal comparison, so spelling and case
        /// matter.
        /// </summary>
        private static readonly string[] Worlds = {
            "Breidablik","Noatun","Urdr","Lif","Mimir","Olrun","Sigrun","Alvitr",
            "Hervor","Idavoll","Trudr","Frigg","Gimle","Radgrid","Vali"
        };
        private readonly ComboBox targetBox = new ComboBox();
        private readonly ComboBox worldBox = new ComboBox();
        private readonly ComboBox mapBox = new ComboBox();
        /// <summary>
        /// The form owns this session. It is disposed before a new attach, on refresh and on
        /// closing. While it is null, SetBusy keeps the scan and save buttons disabled.
        /// </summary>
        private MemoryProfileDiscoverySession session;
        private readonly List<string> scannedMaps = new List<string>();
        /// <summary>
        /// Addresses found for the world string. A scan aborts unless there are 1 to 4 of them, and
        /// save checks the same range again.
        /// </summary>
        private List<long> worldRvas = new List<long>();
        /// <summary>
        /// Candidate map addresses from the last scan. mapBox gets one item per entry in the same
        /// order, so mapBox.SelectedIndex indexes this list directly.
        /// </summary>
        private List<long> commonMapRvas = new List<long>();
        /// <summary>
        /// Normalized map that the scan reported. Save requires the chosen address to still read
        /// this exact value.
        /// </summary>
        private string verifiedCurrentMap = null;
        private bool busy;
        /// <summary>
        /// Once set, async continuations that resume after the form began closing skip all UI work.
        /// </summary>
        private bool closing;
        private bool closeAfterStop;
        private bool saveAfterFinish;
        /// <summary>
        /// Non-null only while a scan runs. SetBusy, the close button and SaveOverride use it to
        /// tell a scan apart from a refresh or attach.
        /// </summary>
        private CancellationTokenSource discoveryStop;
        /// <summary>
        /// Volatile because the UI thread sets it while the worker polls it through the delegate
        /// passed to DiscoverProfile.
        /// </summary>
        private volatile bool finishRequested;
        private string matchFailureReason = "マップ確認を開始し、異なる2マップへ移動してください。";
        private string memoryDisplay = "未取得";
        private string packetDisplay = "未取得";
        private string matchedDisplay = "未照合";
        private string diagnosticPath = "";
        private void RenderDisplay() {
            var entries = memoryDisplay
                .Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Split(new[] { " @" }, StringSplitOptions.None))
                .ToArray();
            var mapOnly = string.Join(", ", entries.Select(x => x[0]));
            var offsets = string.Join(", ", entries.Where(x => x.Length > 1).Select(x => x[1]));
            candidatesBox.Text = "パケット受信マップ: " + packetDisplay + Environment.NewLine +
                "メモリ位置のマップ: " + mapOnly + Environment.NewLine +
                "メモリ格納位置: " + offsets + Environment.NewLine +
                "合致するメモリ格納位置: " + matchedDisplay +
                (string.IsNullOrEmpty(diagnosticPath) ? "" : Environment.NewLine + "診断ログ: " + diagnosticPath);
        }
        private readonly Label identityLabel = new Label();
        private readonly Label statusLabel = new Label();
        private readonly TextBox candidatesBox = new TextBox();
        private readonly RoundButton refreshButton = new RoundButton();
        private readonly RoundButton attachButton = new RoundButton();
        private readonly RoundButton scanButton = new RoundButton();
        private readonly RoundButton saveButton = new RoundButton();
        private readonly CheckBox saveDiagnosticBox = new CheckBox();
        private readonly RoundButton closeButton = new RoundButton();
        /// <summary>
        /// Lays out the controls in fixed pixel positions designed at 96 DPI and lets
        /// AutoScaleMode.Dpi scale them. It then wires the handlers; Load starts the first refresh.
        /// </summary>
        public WizardForm() {
            Text = "RoShopWatcher - ROの対応情報を更新";
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(560, 600);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            Font = new Font("Yu Gothic UI", 9F);
            BackColor = Ui.Back; ForeColor = Ui.Text;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
            var title = MakeLabel("ROの対応情報を更新", 20, 14, 390, 30, true);
            title.Font = new Font("Yu Gothic UI", 16F, FontStyle.Bold);
            Controls.Add(title);
            var subtitle = MakeLabel("ROの更新後も、このPCで記録を続けられるようにします。", 20, 45, 520, 24, false);
            subtitle.ForeColor = Ui.Muted; Controls.Add(subtitle);
            var targetCard = new Card { Bounds = new Rectangle(18, 80, 524, 116) }; Controls.Add(targetCard);
            targetCard.Controls.Add(MakeLabel("ROクライアント", 14, 8, 240, 24, true));
            targetBox.DropDownStyle = ComboBoxStyle.DropDownList;
            targetBox.SetBounds(14, 36, 298, 28);
            targetCard.Controls.Add(targetBox);
            // With several clients the refresh selects none, so picking one enables the attach.
            targetBox.SelectedIndexChanged += delegate { attachButton.Enabled = !busy && targetBox.SelectedItem != null; };
            refreshButton.Text = "再検出"; refreshButton.SetBounds(322, 34, 78, 32); refreshButton.Backdrop = Ui.Card;
            // The async handlers cannot let exceptions escape, so each awaited method catches and
            // reports its own failures.
            refreshButton.Click += async delegate { await RefreshTargets(); };
            targetCard.Controls.Add(refreshButton);
            attachButton.Text = "確認"; attachButton.SetBounds(410, 34, 98, 32); attachButton.Backdrop = Ui.Card;
            attachButton.Click += async delegate { await AttachSelected(); };
            targetCard.Controls.Add(attachButton);
            identityLabel.SetBounds(14, 72, 494, 34);
            identityLabel.Text = "ROクライアントを確認しています。";
            identityLabel.BackColor = Color.Transparent; identityLabel.Font = new Font("Yu Gothic UI", 8F);
            identityLabel.ForeColor = Ui.Muted; identityLabel.AutoEllipsis = true;
            targetCard.Controls.Add(identityLabel);
            var scanCard = new Card { Bounds = new Rectangle(18, 206, 524, 108) }; Controls.Add(scanCard);
            scanCard.Controls.Add(MakeLabel("1  ワールドを選ぶ", 14, 12, 212, 26, true));
            worldBox.DropDownStyle = ComboBoxStyle.DropDownList;
            worldBox.Items.AddRange(Worlds); worldBox.SetBounds(254, 12, 254, 28);
            scanCard.Controls.Add(worldBox);
            scanCard.Controls.Add(MakeLabel("2  確認を開始して、異なる2マップへ移動", 14, 48, 494, 24, true));
            var scanHelp = MakeLabel("移動後は数秒待ち、下の作成ボタンで終了します。最長60秒。", 14, 74, 494, 22, false);
            scanHelp.ForeColor = Ui.Muted; scanCard.Controls.Add(scanHelp);
            scanButton.Text = "マップ確認を開始"; scanButton.SetBounds(18, 326, 208, 38);
            scanButton.Primary = true; scanButton.Icon = UiIconKind.Play; scanButton.Backdrop = Ui.Back;
            scanButton.Click += async delegate { await ScanCurrentMap(); };
            Controls.Add(scanButton);
            saveButton.Text = "終了してJSONファイルを作成"; saveButton.SetBounds(236, 326, 306, 38);
            saveButton.Icon = UiIconKind.Save; saveButton.Backdrop = Ui.Back; saveButton.Enabled = false;
            // Wired directly because it is synchronous. During a scan the same handler acts as the
            // finish request rather than a save.
            saveButton.Click += SaveOverride; Controls.Add(saveButton);
            var candidateCard = new Card { Bounds = new Rectangle(18, 376, 524, 142) }; Controls.Add(candidateCard);
            candidateCard.Controls.Add(MakeLabel("確認状況", 14, 8, 240, 24, true));
            candidatesBox.Multiline = true; candidatesBox.ReadOnly = true; candidatesBox.ScrollBars = ScrollBars.Vertical;
            candidatesBox.BorderStyle = BorderStyle.None; candidatesBox.BackColor = Ui.Card; candidatesBox.ForeColor = Ui.Text; candidatesBox.Font = new Font("Yu Gothic UI", 9F);
            candidatesBox.SetBounds(14, 36, 494, 64); candidateCard.Controls.Add(candidatesBox);
            candidateCard.Controls.Add(MakeLabel("保存する位置", 14, 106, 150, 24, false));
            mapBox.DropDownStyle = ComboBoxStyle.DropDownList; mapBox.SetBounds(174, 104, 334, 28);
            candidateCard.Controls.Add(mapBox);
            statusLabel.SetBounds(20, 528, 520, 28); statusLabel.ForeColor = Ui.Muted;
            statusLabel.Text = "ROクライアントを確認しています。"; Controls.Add(statusLabel);
            saveDiagnosticBox.Text = "診断ログを保存";
            saveDiagnosticBox.Checked = false; saveDiagnosticBox.SetBounds(20, 562, 140, 26);
            Controls.Add(saveDiagnosticBox);
            var logLink = new LinkLabel { Text = "ログ保存先を開く", Location = new Point(168, 564), Size = new Size(264, 26), LinkColor = Ui.Accent, ActiveLinkColor = Ui.Accent };
            logLink.LinkClicked += delegate {
                try {
                    var path = Path.Combine(AppPaths.DefaultDataRoot, "profile-discovery");
                    // The folder is created first so that the shell can open it even before any
                    // diagnostic log exists.
                    Directory.CreateDirectory(path);
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = path, UseShellExecute = true });
                } catch (Exception ex) { ShowFailure("ログ保存先を開けません。", ex); }
            };
            Controls.Add(logLink);
            closeButton.Text = "閉じる"; closeButton.SetBounds(442, 558, 100, 32); closeButton.Backdrop = Ui.Back;
            // During a scan this only cancels and sets closeAfterStop; the scan's finally block
            // does the actual close. Otherwise Close goes through FormClosing, which still refuses
            // while a refresh or attach is busy.
            closeButton.Click += delegate { if (busy && discoveryStop != null) { closeAfterStop = true; discoveryStop.Cancel(); statusLabel.Text = "停止と後始末を待っています…"; } else Close(); };
            Controls.Add(closeButton);
            Load += async delegate { await RefreshTargets(); };
            FormClosing += delegate(object sender, FormClosingEventArgs e) {
                // A close during a scan is cancelled and replayed later. Cancelling the token
                // makes the scan unwind, and its finally block closes the form. A refresh or
                // attach has no such block, so a close during one is only refused.
                if (busy) { if (discoveryStop != null) { closeAfterStop = true; discoveryStop.Cancel(); } e.Cancel = true; statusLabel.Text = "読み取り中です。完了後に閉じてください。"; return; }
                // Set before the session is disposed, so any continuation that is still pending
                // sees the form as closing.
                closing = true;
                if (session != null) { session.Dispose(); session = null; }
            };
        }
        private static Label MakeLabel(string text, int x, int y, int width, int height, bool bold) {
            return new Label { BackColor = Color.Transparent, Text = text, Location = new Point(x, y), Size = new Size(width, height), AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Font = bold ? new Font("Yu Gothic UI", 9F, FontStyle.Bold) : new Font("Yu Gothic UI", 9F) };
        }
        /// <summary>
        /// Recomputes every control from busy, session, discoveryStop and finishRequested, so it
        /// must run after those fields change. During a scan, save stays enabled as a finish button
        /// until a finish is requested; when idle, it is enabled whenever a session exists. Button
        /// captions are reset on every call.
        /// </summary>
        private void SetBusy(bool value) {
            busy = value; saveDiagnosticBox.Enabled = !value; targetBox.Enabled = !value;
            worldBox.Enabled = !value;
            mapBox.Enabled = !value; refreshButton.Enabled = !value;
            attachButton.Enabled = !value && targetBox.SelectedItem != null;
            scanButton.Enabled = !value && session != null;
            scanButton.Text = "マップ確認を開始";
            closeButton.Text = "閉じる";
            saveButton.Text = "終了してJSONファイルを作成";
            saveButton.Enabled = (value && discoveryStop != null && !finishRequested) || (!value && session != null);
        }
        /// <summary>
        /// Looks up target processes on the thread pool, then drops the current session and scan
        /// results and refills the list. With exactly one process it selects that process, clears
        /// busy early so AttachSelected's guard passes, and attaches. The finally block's
        /// SetBusy(false) then runs again, which recomputes the same state.
        /// </summary>
        private async Task RefreshTargets() {
            if (busy) return; SetBusy(true);
            try {
                var pids = await Task.Run(delegate { return MemoryProfileDiscoverySession.FindTargets(); });
                // If the form closed while the lookup ran, returns without touching controls; the
                // finally block also skips.
                if (closing) return;
                if (session != null) { session.Dispose(); session = null; }
                ResetScans(); targetBox.Items.Clear();
                foreach (var pid in pids) targetBox.Items.Add(new WizardTarget(pid));
                if (pids.Length == 1) { targetBox.SelectedIndex = 0; SetBusy(false); await AttachSelected(); }
                else {
                    identityLabel.Text = "SHA-256・イメージサイズ: " + (pids.Length == 0 ? "未取得" : "対象を選択してください。");
                    statusLabel.Text = pids.Length == 0 ? "ROを起動して「再検出」を押してください。" : "ROが複数起動しています。対象を選んで「対象を確認」を押してください。";
                }
            } catch (Exception ex) { if (!closing) ShowFailure("ROクライアントの検出に失敗しました。", ex); }
            finally { if (!closing) SetBusy(false); }
        }
        /// <summary>
        /// Clears and disposes the old session before creating the new one. If creation fails, no
        /// session remains, so scan and save stay disabled. The new session is built on the thread
        /// pool, and its Sha256 and ImageSize are shown to identify the client.
        /// </summary>
        private async Task AttachSelected() {
            if (busy) return;
            var target = targetBox.SelectedItem as WizardTarget;
            if (target == null) { statusLabel.Text = "対象のROクライアントを選んでください。"; return; }
            SetBusy(true);
            var previous = session;
            session = null;
            if (previous != null) previous.Dispose();
            ResetScans();
            try {
                var next = await Task.Run(delegate { return new MemoryProfileDiscoverySession(target.ProcessId); });
                // Nothing else would own a session created after closing began, so it is disposed
                // here.
                if (closing) { next.Dispose(); return; }
                session = next;
                identityLabel.Text = "SHA-256: " + session.Sha256 + Environment.NewLine +
                    "イメージサイズ: " + session.ImageSize.ToString("N0") + " bytes";
                statusLabel.Text = "ワールドを選び、マップ確認を開始してください。";
            } catch (Exception ex) { if (!closing) ShowFailure("対象版を確認できませんでした。", ex); }
            finally { if (!closing) SetBusy(false); }
        }
        /// <summary>
        /// Trims, lowercases and strips a trailing ".gat", then requires 1 to 32 characters from
        /// [a-z0-9_@-], otherwise it throws InvalidDataException. For example, " Prontera.GAT "
        /// becomes "prontera". Null becomes an empty string and fails the pattern.
        /// </summary>
        private static string NormalizeMap(string value) {
            value = (value ?? "").Trim().ToLowerInvariant();
            if (value.EndsWith(".gat", StringComparison.OrdinalIgnoreCase)) value = value.Substring(0, value.Length - 4);
            if (!System.Text.RegularExpressions.Regex.IsMatch(value, "^[a-z0-9_@-]{1,32}$")) throw new InvalidDataException("マップIDを確認してください（例: prontera）。");
            return value;
        }
        /// <summary>
        /// Runs one discovery pass. It finds the world addresses, captures map changes until the
        /// user finishes, stops or the helper ends, and then fills the candidate list. Results from
        /// earlier passes are cleared first, so nothing stale can be saved.
        /// </summary>
        private async Task ScanCurrentMap() {
            if (busy || session == null) return;
            var world = worldBox.SelectedItem as string;
            if (world == null) { statusLabel.Text = "ワールドを選んでください。"; MessageBox.Show(this, "ワールドを選んでください。", "マップ確認", MessageBoxButtons.OK, MessageBoxIcon.Warning); worldBox.Focus(); worldBox.DroppedDown = true; return; }
            // Do not leave a previous JSON acceptance green while a fresh scan is
            // resolving addresses or packet maps.  The final paint only
            // enables save if this run reaches its conclusive successful state.
            matchFailureReason = "マップ確認が完了していません。もう一度確認してください。";
            ResetScans();
            // Read on the UI thread before SetBusy disables the checkbox and before the worker
            // starts.
            var saveDiagnostic = saveDiagnosticBox.Checked;
            finishRequested = false;
            saveAfterFinish = false;
            // Created before SetBusy(true) so that SetBusy sees a running scan and keeps save
            // enabled as the finish button.
            discoveryStop = new CancellationTokenSource();
            SetBusy(true);
            diagnosticPath = "";
            memoryDisplay = "変化待ち"; packetDisplay = "受信中（停止後に解析）"; matchedDisplay = "照合待ち"; RenderDisplay();
            try {
                worldRvas = await Task.Run(delegate { return session.FindExact(world); });
                if (worldRvas.Count == 0 || worldRvas.Count > 4) throw new InvalidDataException("ワールド候補を確認できません。選択値を確認してください。");
                var token = discoveryStop.Token;
                // The worker never touches controls directly. Both callbacks post through
                // BeginInvoke and do nothing once the form is disposed. A status text starting
                // with the diagnostic-log prefix also carries the log path. The helper polls
                // finishRequested through the delegate and receives the token for a stop; an
                // OperationCanceledException is reported below as a stop, not a failure.
                var result = await Task.Run(delegate {
                    return MemoryCaptureHelper.DiscoverProfile(session,
                        delegate(string text) { if (!IsDisposed) BeginInvoke(new Action(delegate { statusLabel.Text = text; if (text.StartsWith("診断ログ保存先: ")) { diagnosticPath = text.Substring("診断ログ保存先: ".Length); RenderDisplay(); } })); },
                        delegate(string text) { if (!IsDisposed) BeginInvoke(new Action(delegate { memoryDisplay = string.IsNullOrEmpty(text) ? "変化待ち" : text; RenderDisplay(); })); },
                        token, delegate { return finishRequested; }, saveDiagnostic);
                });
                diagnosticPath = result.DiagnosticPath;
                matchFailureReason = result.FailureReason;
                commonMapRvas = result.Candidates;
                scannedMaps.AddRange(result.Maps);
                verifiedCurrentMap = result.CurrentMap;
                // Addresses are shown in lowercase hex without padding; a value of 4096 appears as
                // "0x1000".
                foreach (var rva in commonMapRvas) mapBox.Items.Add("0x" + rva.ToString("x"));
                if (mapBox.Items.Count > 0) mapBox.SelectedIndex = 0;
                packetDisplay = string.Join(", ", result.Maps) + "（通知 " + result.Events + " 回）";
                matchedDisplay = commonMapRvas.Count == 0 ? "0件" : string.Join(", ", commonMapRvas.Select(v => "0x" + v.ToString("x")));
                RenderDisplay();
                statusLabel.Text = commonMapRvas.Count > 0 ? "合格位置を一つ選んで保存してください。今いるマップのまま操作してください。" : "JSONを作成できませんでした。" + matchFailureReason;
            } catch (OperationCanceledException) { statusLabel.Text = "中止しました。もう一度開始できます。"; }
            catch (Exception ex) { ShowFailure("マップ確認に失敗しました。", ex); }
            finally {
                // discoveryStop is cleared before SetBusy(false) so that the save button gets its
                // idle state rather than its finish-button state.
                discoveryStop.Dispose(); discoveryStop = null; SetBusy(false);
                // The close is posted so that it runs after this handler unwinds, when busy is
                // already false and FormClosing lets it through.
                if (closeAfterStop) { closeAfterStop = false; BeginInvoke(new Action(delegate { closing = true; Close(); })); }
                else if (saveAfterFinish) {
                    saveAfterFinish = false;
                    // A save requested during the scan proceeds on its own only with zero or one
                    // candidate. With zero, SaveOverride finds no selection and shows
                    // matchFailureReason. With several candidates, the user must pick one first.
                    if (commonMapRvas.Count <= 1) BeginInvoke(new Action(delegate { SaveOverride(saveButton, EventArgs.Empty); }));
                    else statusLabel.Text = "合格位置が複数あります。一つ選んで「終了してJSONファイルを作成」を押してください。";
                }
            }
        }
        /// <summary>
        /// During a scan, records a finish-and-save request and returns; the scan's finally block
        /// replays the save. Otherwise it checks the scan results, rereads both addresses from the
        /// live process, and writes local-override.json only if every check passes.
        /// </summary>
        private void SaveOverride(object sender, EventArgs e) {
            if (busy && discoveryStop != null) {
                saveAfterFinish = true;
                finishRequested = true;
                saveButton.Enabled = false;
                statusLabel.Text = "受信停止・照合・後始末が終わってから保存します…";
                return;
            }
            // Requires an idle form, a session, at least two scanned maps, 1 to 4 world addresses
            // and a selected candidate.
            if (busy || session == null || scannedMaps.Count < 2 || worldRvas.Count == 0 || worldRvas.Count > 4 || mapBox.SelectedIndex < 0) {
                // The acceptance controls can be inspected while a read is still
                // running. Never let an acceptance dialog race a background scan.
                if (!busy) MessageBox.Show("JSONを作成できませんでした。\n" + (matchFailureReason ?? "合格したマップ位置を選択してください。"), "JSON作成", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try {
                // Called both before and after the rereads, so the checks are bracketed by
                // revalidation of the same session.
                session.Revalidate(true);
                var savedWorld = worldBox.SelectedItem as string;
                var savedMap = verifiedCurrentMap;
                var mapRva = commonMapRvas[mapBox.SelectedIndex];
                // Every world address must still read exactly the chosen world.
                foreach (var rva in worldRvas) if (!string.Equals(session.ReadString(rva), savedWorld, StringComparison.Ordinal)) throw new InvalidDataException("ワールドの再確認に失敗しました。JSONは作成しませんでした。");
                // The chosen address must still read the map the scan verified. This is why the
                // status text asks the user to stay on the current map.
                if (!string.Equals(NormalizeMap(session.ReadString(mapRva)), savedMap, StringComparison.Ordinal)) throw new InvalidDataException("2回目のマップ再確認に失敗しました。JSONは作成しませんでした。");
                session.Revalidate(true);
                var profile = new MemoryProfile {
                    Sha256 = session.Sha256, ImageSize = session.ImageSize,
                    WorldRvas = worldRvas.Select(v => "0x" + v.ToString("x")).ToArray(),
                    MapRva = "0x" + mapRva.ToString("x")
                };
                // Validated before any file is touched, so a rejected profile leaves the existing
                // override as it was.
                CompatibilityProfiles.Validate(profile);
                var json = new JavaScriptSerializer { MaxJsonLength = 65536 }.Serialize(profile) + Environment.NewLine;
                var dir = CompatibilityProfiles.DirectoryPath;
                var localPath = Path.Combine(dir, "local-override.json");
                var previousPath = Path.Combine(dir, "local-override.previous.json");
                Directory.CreateDirectory(dir);
                // An existing override larger than 64 KiB stops the save before anything is read.
                // If the user declines, nothing is written. If the user confirms, the old content
                // is copied to the previous file before the new file is written.
                if (File.Exists(localPath)) {
                    var existing = new FileInfo(localPath);
                    if (existing.Length > 65536L) throw new InvalidDataException("既存local overrideが大きすぎるため置き換えません。");
                    var previous = File.ReadAllText(localPath, System.Text.Encoding.UTF8);
                    var answer = MessageBox.Show("既存のこのPC用の対応情報を更新します。直前の内容はlocal-override.previous.jsonへ保存します。\n" +
                        "続けますか？", "ローカル情報の更新", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (answer != DialogResult.Yes) return;
                    AtomicFile.Write(previousPath, previous);
                }
                // Written through AtomicFile.Write, both for the backup above and for the new
                // override.
                AtomicFile.Write(localPath, json);
                MessageBox.Show("このPC用の対応情報を保存しました。次回の測定開始から適用されます。\n" + localPath, "保存完了", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            } catch (Exception ex) { ShowFailure("JSONを作成できませんでした。", ex); }
        }
        /// <summary>
        /// Clears the candidate list, the scan results and the status box, and disables save. The
        /// display strings stay until the next RenderDisplay.
        /// </summary>
        private void ResetScans() {
            mapBox.Items.Clear(); verifiedCurrentMap = null;
            scannedMaps.Clear(); worldRvas.Clear(); commonMapRvas.Clear();
            candidatesBox.Clear();
            saveButton.Enabled = false;
        }
        /// <summary>
        /// Shows the message in the status line and in a modal box that also carries the exception
        /// message.
        /// </summary>
        private void ShowFailure(string message, Exception ex) { statusLabel.Text = message; MessageBox.Show(message + Environment.NewLine + ex.Message, "ROの対応情報を更新", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
}
