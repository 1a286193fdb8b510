/*
 * Runs a Windows Forms window that records a packet capture session, turns each finished capture
 * into local JSON files and uploads them. Clicking start asks the capture controller to begin a
 * session, and a 500 ms timer then polls its state file to show elapsed time, conversion stages
 * and the final result. A completed capture is parsed on a worker thread, saved to the outbox and
 * marked processed, and the continuation back on the UI thread may then start an upload and the
 * next pending capture. The flags for a live session, capture processing and uploading are shared
 * by most handlers, which refuse setting changes and the elevated profile helper while any of them
 * is set. Every status change goes through SetProgress, which feeds UpdatePhase to pick the pill,
 * the step text and the font.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Windows.Forms;
using Timer=System.Windows.Forms.Timer;

namespace RoShopWatcher.Client {
    /// <summary>
    /// Owns the capture, parse and upload workflow for one window; all fields are touched on the UI
    /// thread except where a worker posts back through BeginInvoke or Progress.
    /// </summary>
    internal sealed class MainForm:Form {
        private readonly ClientSettings settings;
        /// <summary>
        /// Holds the session handle; HasSession is read throughout as the "a capture is live" test
        /// that locks settings and buttons.
        /// </summary>
        private readonly MemoryCaptureController captureController=new MemoryCaptureController();
        private readonly CheckBox saveLogsCheckBox;
        private readonly FolderPathLabel logDirectoryLabel;
        private readonly Label statusLabel;
        private readonly Label progressLabel;
        private readonly ProgressView progressBar;
        /// <summary>
        /// The pill is kept in a field so UpdatePhase can switch its phase together with the
        /// progress bar.
        /// </summary>
        private StatePill statePill;
        /// <summary>
        /// The last clamped percent and message given to SetProgress; UpdatePhase reads both, so a
        /// phase can be recomputed when only a flag or button state changed.
        /// </summary>
        private int lastPercent;
        private string lastMessage="";
        private InfoChip serverChip;
        private InfoChip mapChip;
        private InfoChip recordChip;
        private Label memoryStatusLabel;
        private Label stageLabel;
        private Panel memoryWarningPanel;
        private Label memoryWarningTitle;
        private Label memoryWarningDetail;
        private Button memoryProfileButton;
        /// <summary>
        /// Set to true once a live capture reports that no profile exists for the running game
        /// version, and nothing in this class clears it again; it is the precondition for enabling
        /// and running the manual profile update.
        /// </summary>
        private bool memoryProfileUnavailableSeen;
        /// <summary>
        /// Adds the checkbox for limiting capture to game traffic; the value is saved at once but
        /// may only change while no session, parse or upload is running, because a running capture
        /// was started with the old setting.
        /// </summary>
        private void AddRoTrafficFilterUi(FlowLayoutPanel actions){
            var check=new CheckBox{Text="RO通信だけ取得する（IP・ポート自動追跡）",AutoSize=true,Checked=settings.RoTrafficOnly};
            // Guards against re-entry: setting Checked back inside the handler raises
            // CheckedChanged again, and this flag makes that second call return at once.
            bool changing=false;
            check.CheckedChanged+=delegate{
                if(changing)return;
                // Busy case: puts the box back to the saved value and explains why, leaving
                // settings untouched.
                if(captureController.HasSession||processingCapture||uploading){
                    changing=true;check.Checked=settings.RoTrafficOnly;changing=false;
                    statusLabel.Text="測定・解析・送信が終わってから取得範囲を変更してください。";
                    return;
                }
                // SaveSettings also copies the log checkbox and log folder label into settings, so
                // this save persists those as well.
                settings.RoTrafficOnly=check.Checked;
                SaveSettings(check,EventArgs.Empty);
            };
            actions.Controls.Add(check);
        }
        private TableLayoutPanel memoryRecordRow;
        private readonly Button startButton;
        private readonly Button stopButton;
        private readonly Timer statusTimer;
        private readonly MemorySampler memorySampler=new MemorySampler();
        /// <summary>
        /// Cancelled when the form closes; the upload and the profile update both take its token,
        /// so closing ends them through OperationCanceledException.
        /// </summary>
        private readonly CancellationTokenSource lifetime=new CancellationTokenSource();
        private readonly UploadService uploader=new UploadService();
        private Button resendButton;
        /// <summary>
        /// True from the start of StartUploading until its finally block; it blocks a second
        /// upload, the traffic setting and the profile helper, and together with a percent of 90 to
        /// 99 marks the Sending phase.
        /// </summary>
        private bool uploading;
        /// <summary>
        /// Re-entrancy guard for UpdateProfile, which both the 5-minute timer and the Shown handler
        /// call.
        /// </summary>
        private bool updatingProfile;
        /// <summary>
        /// Set to true after the end sound plays and back to false only in StartCapture, so the
        /// sound plays once per capture even though stop click and terminal status both ask for it.
        /// </summary>
        private bool measurementEndSoundPlayed;
        /// <summary>
        /// Local stopwatch for the on-screen elapsed time; with recordingOffsetSeconds it covers
        /// the time the session ran before this form first saw it capturing.
        /// </summary>
        private readonly Stopwatch recordingClock=new Stopwatch();
        private bool recordingClockSynced;
        private double recordingOffsetSeconds;
        private readonly Font recordingTimeFont=new Font("Yu Gothic UI",18F,FontStyle.Bold);
        private Font statusMessageFont;
        private readonly ToolTip memoryStatusTip=new ToolTip();
        private Timer profileTimer;
        /// <summary>
        /// True while a capture is parsed and saved in the background; it keeps
        /// BeginCaptureProcessing to one capture at a time.
        /// </summary>
        private bool processingCapture;
        /// <summary>
        /// Set at startup when pending captures exist and outbox files were already waiting, so an
        /// upload still runs after the first processed capture even if that capture yields no
        /// sendable batch.
        /// </summary>
        private bool uploadAfterStartupCapture;
        /// <summary>
        /// Builds the whole layout in code: a six-row table holding title, control card, progress
        /// card, settings row and log folder row, with a footer docked below; the event wiring at
        /// the end starts the profile timer and the startup work once the form is shown.
        /// </summary>
        public MainForm(ClientSettings loadedSettings){
            // A null settings object is replaced by defaults so every later read of settings can
            // skip null checks.
            settings=loadedSettings??ClientSettings.CreateDefault();
            Text="RoShopwatcher";Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            MinimumSize=new Size(486,700);ClientSize=new Size(470,660);StartPosition=FormStartPosition.CenterScreen;
            Font=new Font("Yu Gothic UI",9.5F);BackColor=Ui.Back;ForeColor=Ui.Text;

            // Rows are fixed heights of 62, 226, 184, 54 and 38 pixels, and the last row takes the
            // remaining space as a spacer.
            var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(18,14,18,0),ColumnCount=1,RowCount=6,
                BackColor=Ui.Back};
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,62));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,226));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,184));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,54));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,38));
            root.RowStyles.Add(new RowStyle(SizeType.Percent,100));

            var titleRow=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,BackColor=Ui.Back,
                Margin=new Padding(0)};
            titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,104));
            var titleStack=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,
                WrapContents=false,BackColor=Ui.Back,Margin=new Padding(0)};
            titleStack.Controls.Add(new Label{Text="露店情報記録",AutoSize=true,Font=new Font("Yu Gothic UI",15F,FontStyle.Bold),
                ForeColor=Ui.Text,Margin=new Padding(0,0,0,2)});
            titleStack.Controls.Add(new Label{Text="PktMon memory方式 / 1回の測定は最大300秒",AutoSize=true,
                ForeColor=Ui.Text,Margin=new Padding(1,0,0,0)});
            // The pill is anchored top-right in the 104-pixel second column so it stays beside the
            // title when the window widens.
            statePill=new StatePill{Anchor=AnchorStyles.Top|AnchorStyles.Right,Margin=new Padding(0,4,0,0)};
            titleRow.Controls.Add(titleStack,0,0);titleRow.Controls.Add(statePill,1,0);

            var controlCard=new Card{Dock=DockStyle.Fill};
            var controlLayout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,
                BackColor=Color.Transparent};
            controlLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,84));
            controlLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,32));
            controlLayout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=true,BackColor=Color.Transparent,
                Margin=new Padding(0)};
            startButton=new RoundButton{Text="記録開始",Primary=true,Icon=UiIconKind.Play};
            startButton.Click+=StartCapture;actions.Controls.Add(startButton);
            stopButton=new RoundButton{Text="測定停止",Enabled=false};
            stopButton.Click+=StopCapture;actions.Controls.Add(stopButton);
            // A manual resend passes true so the upload service knows the user asked for it; the
            // button stays disabled while any upload runs.
            resendButton=new RoundButton{Text="今すぐ再送",Icon=UiIconKind.Refresh};resendButton.Click+=delegate{StartUploading(true);};
            actions.Controls.Add(resendButton);
            var searchButton=new RoundButton{Text="検索ページ",Icon=UiIconKind.External};
            searchButton.Click+=OpenSearchPage;
            actions.Controls.Add(searchButton);
            // Starts disabled; RefreshMemoryProfileButton enables it only after a missing profile
            // has been seen and nothing is running.
            memoryProfileButton=new RoundButton{Text="ROの対応情報を手動更新",Icon=UiIconKind.Refresh,Enabled=false};
            memoryProfileButton.Click+=OpenMemoryProfileWizard;
            actions.Controls.Add(memoryProfileButton);
            var infoRow=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,BackColor=Color.Transparent,
                Margin=new Padding(0)};
            serverChip=new InfoChip{Icon=UiIconKind.Globe,Caption="サーバー",Value="未確認"};
            mapChip=new InfoChip{Icon=UiIconKind.Pin,Caption="マップ",Value="未確認"};
            infoRow.Controls.Add(serverChip);infoRow.Controls.Add(mapChip);
            memoryRecordRow=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,
                BackColor=Color.Transparent,Margin=new Padding(0)};
            memoryRecordRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            memoryRecordRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            recordChip=new InfoChip{Anchor=AnchorStyles.Left,Margin=new Padding(0,0,10,0)};
            recordChip.SetText("今回の記録: 未開始");
            memoryStatusLabel=new Label{AutoSize=false,AutoEllipsis=true,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,
                ForeColor=Ui.Muted,BackColor=Color.Transparent,Font=new Font("Yu Gothic UI",8.5F),Margin=new Padding(0),
                Text="サーバー・マップ情報: 未開始"};
            memoryRecordRow.Controls.Add(recordChip,0,0);memoryRecordRow.Controls.Add(memoryStatusLabel,1,0);
            var memoryLines=new Panel{Dock=DockStyle.Fill,BackColor=Color.Transparent,Margin=new Padding(0)};
            memoryWarningPanel=new Panel{Dock=DockStyle.Fill,BackColor=Color.Transparent,Visible=false,
                Margin=new Padding(0)};
            // Draws the warning box as a rounded rectangle with a 1-pixel border and a filled
            // circle holding "!", leaving room on the left for the two labels placed at x = 42.
            memoryWarningPanel.Paint+=delegate(object sender,PaintEventArgs e){
                e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
                using(GraphicsPath path=Ui.Round(new RectangleF(.5F,.5F,memoryWarningPanel.Width-1,memoryWarningPanel.Height-1),8))
                using(SolidBrush background=new SolidBrush(Ui.DangerSoft))using(Pen border=new Pen(Ui.Danger,1)){
                    e.Graphics.FillPath(background,path);e.Graphics.DrawPath(border,path);
                }
                // The 22-pixel icon is centered vertically: with a panel height of 64 it sits at y
                // = (64 - 22) / 2 = 21.
                var icon=new Rectangle(11,(memoryWarningPanel.Height-22)/2,22,22);
                using(SolidBrush iconBrush=new SolidBrush(Ui.Danger))e.Graphics.FillEllipse(iconBrush,icon);
                TextRenderer.DrawText(e.Graphics,"!",memoryWarningTitle.Font,icon,Color.White,
                    TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.SingleLine);
            };
            memoryWarningTitle=new Label{Text="このROバージョンの対応情報がありません。",AutoSize=false,
                Location=new Point(42,5),Height=20,
                Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right,ForeColor=Ui.Danger,
                BackColor=Ui.DangerSoft,Font=new Font("Yu Gothic UI",9F,FontStyle.Bold)};
            memoryWarningDetail=new Label{Text="対応情報は公開後にアプリが自動取得します。\n先に設定する場合は、記録を停止して「ROの対応情報を手動更新」を押してください。",
                AutoSize=false,Location=new Point(42,25),Height=38,
                Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right,ForeColor=Ui.Danger,
                BackColor=Ui.DangerSoft,Font=new Font("Yu Gothic UI",8F)};
            memoryWarningPanel.Controls.Add(memoryWarningTitle);memoryWarningPanel.Controls.Add(memoryWarningDetail);
            // Keeps both labels 50 pixels narrower than the panel, to clear the icon column and
            // right margin, with a 1-pixel floor so a collapsed panel never gives a zero or
            // negative width, and repaints the rounded border at the new size.
            memoryWarningPanel.Resize+=delegate{
                memoryWarningTitle.Width=memoryWarningDetail.Width=Math.Max(1,memoryWarningPanel.Width-50);
                memoryWarningPanel.Invalidate();
            };
            // The record row and the warning panel share one cell; RefreshMemoryContextDisplay
            // shows only one of them at a time.
            memoryLines.Controls.Add(memoryRecordRow);
            memoryLines.Controls.Add(memoryWarningPanel);
            controlLayout.Controls.Add(actions,0,0);controlLayout.Controls.Add(infoRow,0,1);controlLayout.Controls.Add(memoryLines,0,2);
            controlCard.Controls.Add(controlLayout);

            var progressCard=new Card{Dock=DockStyle.Fill};
            var progressLayout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,
                BackColor=Color.Transparent};
            progressLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,62));
            progressLayout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            var statusLayout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,
                BackColor=Color.Transparent,Margin=new Padding(0)};
            statusLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            statusLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,96));
            var messageLayout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,
                BackColor=Color.Transparent,Margin=new Padding(0)};
            messageLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,20));
            messageLayout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            stageLabel=new Label{Text="待機中",AutoSize=false,Dock=DockStyle.Fill,Font=new Font("Yu Gothic UI",8.5F),
                ForeColor=Ui.Muted,BackColor=Color.Transparent,TextAlign=ContentAlignment.MiddleLeft,Margin=new Padding(0)};
            statusLabel=new Label{Text="待機中",AutoSize=false,Dock=DockStyle.Fill,Font=new Font("Yu Gothic UI",10F),ForeColor=Ui.Text,
                BackColor=Color.Transparent,TextAlign=ContentAlignment.TopLeft,Margin=new Padding(0)};
            messageLayout.Controls.Add(stageLabel,0,0);messageLayout.Controls.Add(statusLabel,0,1);
            // Remembers the normal message font so UpdatePhase can switch back after using the
            // large recording-time font.
            statusMessageFont=statusLabel.Font;
            progressLabel=new Label{Text="0%",AutoSize=false,Dock=DockStyle.Fill,Font=new Font("Yu Gothic UI",20F,FontStyle.Bold),
                ForeColor=Ui.Muted,BackColor=Color.Transparent,TextAlign=ContentAlignment.TopRight,Margin=new Padding(0)};
            statusLayout.Controls.Add(messageLayout,0,0);statusLayout.Controls.Add(progressLabel,1,0);
            // The bar is handed the percent label so it can drive that label's text along with its
            // own value.
            progressBar=new ProgressView{Dock=DockStyle.Fill,PercentLabel=progressLabel,Margin=new Padding(0)};
            progressLayout.Controls.Add(statusLayout,0,0);progressLayout.Controls.Add(progressBar,0,1);
            progressCard.Controls.Add(progressLayout);

            var settingsFlow=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=true,BackColor=Ui.Back,
                Margin=new Padding(0,0,0,0),Padding=new Padding(2,0,0,0)};
            var autoRetryCheckBox=new CheckBox{Text="送信失敗時に自動再送",Checked=settings.AutoRetry,
                AutoSize=true,BackColor=Ui.Back,Margin=new Padding(0,0,18,4)};
            autoRetryCheckBox.CheckedChanged+=delegate{settings.AutoRetry=autoRetryCheckBox.Checked;
                SaveSettings(autoRetryCheckBox,EventArgs.Empty);};
            settingsFlow.Controls.Add(autoRetryCheckBox);
            saveLogsCheckBox=new CheckBox{Text="記録ファイルも保存する",AutoSize=true,Checked=settings.SaveDiagnosticLogs,
                BackColor=Ui.Back,Margin=new Padding(0,0,18,4)};
            var toolTip=new ToolTip();
            toolTip.SetToolTip(saveLogsCheckBox,"ON: PCAPNG・ETL・測定記録・送信JSONの控え・エラー/解析ログをログ先へ保存します。送信待ちのJSON本体は再送用に別のoutboxにも残ります。");
            saveLogsCheckBox.CheckedChanged+=SaveSettings;
            settingsFlow.Controls.Add(saveLogsCheckBox);
            // Called after saveLogsCheckBox exists; its handler calls SaveSettings, which reads
            // that checkbox and the log folder label.
            AddRoTrafficFilterUi(settingsFlow);
            var logFolderRow=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,RowCount=1,
                BackColor=Ui.Back,Margin=new Padding(0,4,0,0)};
            logFolderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            logFolderRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            logFolderRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // With no stored folder, the default settings' folder is shown, and SaveSettings later
            // writes whatever this label shows back into settings.
            logDirectoryLabel=new FolderPathLabel{Dock=DockStyle.Fill,Margin=new Padding(0,0,8,0),
                Text=settings.LogDirectory??ClientSettings.CreateDefault().LogDirectory};
            var pathTip=new ToolTip();
            pathTip.SetToolTip(logDirectoryLabel,logDirectoryLabel.Text);
            // Keeps the tooltip in step with the label, so a long path cut off by the label can
            // still be read in full.
            logDirectoryLabel.TextChanged+=delegate{pathTip.SetToolTip(logDirectoryLabel,logDirectoryLabel.Text);};
            logFolderRow.Controls.Add(logDirectoryLabel,0,0);
            var browseButton=new RoundButton{Text="選択",Compact=true,Backdrop=Ui.Back,Anchor=AnchorStyles.Right,
                Margin=new Padding(0,0,8,0)};
            browseButton.Click+=ChooseLogDirectory;logFolderRow.Controls.Add(browseButton,1,0);
            var openFolderButton=new RoundButton{Text="保存先を開く",Compact=true,Backdrop=Ui.Back,Anchor=AnchorStyles.Right,
                Margin=new Padding(0)};
            openFolderButton.Click+=OpenLogDirectory;logFolderRow.Controls.Add(openFolderButton,2,0);
            // For display only: when the default data root lies under the local application data
            // folder, that prefix is shown as %LOCALAPPDATA%, so a root of <local app data>\Data
            // reads "%LOCALAPPDATA%\Data"; the comparison ignores case.
            var defaultLocation=AppPaths.DefaultDataRoot;
            var appDataRoot=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if(!String.IsNullOrEmpty(appDataRoot)
                &&defaultLocation.StartsWith(appDataRoot,StringComparison.OrdinalIgnoreCase)){
                defaultLocation="%LOCALAPPDATA%"+defaultLocation.Substring(appDataRoot.Length);
            }
            var footer=new Panel{Height=64,BackColor=Ui.Back};
            footer.Paint+=delegate(object sender,PaintEventArgs e){
                using(Pen divider=new Pen(Ui.Border))e.Graphics.DrawLine(divider,22,0,footer.Width-22,0);
            };
            var footerNotice=new Label{Text="生キャプチャはサーバーへ送信しません。",AutoSize=false,
                Location=new Point(22,7),Size=new Size(Math.Max(1,footer.Width-44),18),
                Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right,ForeColor=Ui.Muted,
                BackColor=Ui.Back,Font=new Font("Yu Gothic UI",8.5F),
                TextAlign=ContentAlignment.MiddleLeft,Margin=new Padding(0)};
            var footerLocation=new Label{Text="データの既定場所: "+defaultLocation,AutoSize=false,
                Location=new Point(22,27),Size=new Size(Math.Max(1,footer.Width-44),18),
                Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right,ForeColor=Ui.Muted,
                BackColor=Ui.Back,Font=new Font("Yu Gothic UI",8F),
                AutoEllipsis=true,TextAlign=ContentAlignment.MiddleLeft,Margin=new Padding(0)};
            Version version=typeof(MainForm).Assembly.GetName().Version;
            var versionLabel=new Label{Text="v"+version.Major+"."+version.Minor+"."+version.Build,
                AutoSize=false,Location=new Point(footer.Width-77,43),Size=new Size(55,16),
                Anchor=AnchorStyles.Bottom|AnchorStyles.Right,ForeColor=Ui.Muted,BackColor=Ui.Back,
                Font=new Font("Yu Gothic UI",7.5F),
                TextAlign=ContentAlignment.MiddleRight,Margin=new Padding(0)};
            footer.Controls.Add(footerNotice);
            footer.Controls.Add(footerLocation);
            footer.Controls.Add(versionLabel);
            // The footer size is only known after docking, so on every resize both text labels get
            // the width minus 22-pixel margins on each side, and the version label is pinned 77
            // pixels from the right edge.
            footer.Resize+=delegate{
                int width=Math.Max(1,footer.ClientSize.Width-44);
                footerNotice.Width=width;footerLocation.Width=width;
                versionLabel.Left=Math.Max(1,footer.ClientSize.Width-77);
            };
            root.Controls.Add(titleRow,0,0);root.Controls.Add(controlCard,0,1);root.Controls.Add(progressCard,0,2);
            root.Controls.Add(settingsFlow,0,3);root.Controls.Add(logFolderRow,0,4);
            // The footer is added after the root table and so comes last in Controls; WinForms
            // docks in reverse z-order, so the footer takes its bottom strip first and the
            // Fill-docked table gets the rest.
            Controls.Add(root);Controls.Add(footer);
            footer.Dock=DockStyle.Bottom;
            // Enabling or disabling Stop changes the phase on its own (Recording needs Stop
            // enabled), so UpdatePhase runs on each change and once now to draw the idle state.
            stopButton.EnabledChanged+=delegate{UpdatePhase();};UpdatePhase();
            // Polls the capture state every 500 ms; it runs only between a successful StartCapture
            // and a terminal status or start failure.
            statusTimer=new Timer{Interval=500};statusTimer.Tick+=RefreshCaptureStatus;
            FormClosing+=HandleFormClosing;
            FormClosed+=delegate{recordingTimeFont.Dispose();memoryStatusTip.Dispose();};
            // Rechecks compatibility profiles every 300000 ms, five minutes, starting when the
            // form is first shown.
            profileTimer=new Timer{Interval=300000};profileTimer.Tick+=delegate{UpdateProfile();};
            // Startup work waits until the form is shown so that BeginInvoke calls and message
            // boxes from the background work have a window handle.
            Shown+=delegate{
                profileTimer.Start();UpdateProfile();
                // Finished captures left over from an earlier run are processed first, and the
                // upload follows through that processing's continuation; with none left, whatever
                // is already in the outbox is sent now.
                if(MemoryCaptureController.FindPendingCompletedCaptures().Count>0){
                    // An outbox already waiting is sent after that capture even if it adds no batch.
                    uploadAfterStartupCapture=Directory.Exists(LocalOutbox.DefaultDirectory)
                        &&Directory.GetFiles(LocalOutbox.DefaultDirectory,"pending-*.json").Length>0;
                    StartNextPendingCapture();
                }else{
                    StartUploading(false);
                }
            };
        }
        /// <summary>
        /// Re-launches this executable elevated with the profile wizard argument and keeps the
        /// whole form disabled until that helper exits.
        /// </summary>
        private async void OpenMemoryProfileWizard(object sender,EventArgs e){
            // Runs only after a missing profile was seen, matching the button's enable rule in
            // case the click arrives anyway.
            if(!memoryProfileUnavailableSeen)return;
            // The helper may not run alongside a capture, parse or upload; the user is told so and
            // nothing is started.
            if(captureController.HasSession||processingCapture||uploading){
                MessageBox.Show(this,"記録・送信中は更新できません。処理が終わってから実行してください。","ROの対応情報を更新",
                    MessageBoxButtons.OK,MessageBoxIcon.Information);
                return;
            }
            // The "runas" verb asks Windows for elevation, and it needs UseShellExecute set to
            // true.
            ProcessStartInfo startInfo=new ProcessStartInfo{
                FileName=Application.ExecutablePath,Arguments="--memory-profile-wizard",
                UseShellExecute=true,Verb="runas",
                WorkingDirectory=Path.GetDirectoryName(Application.ExecutablePath)
            };
            try{
                using(Process helper=Process.Start(startInfo)){
                    if(helper==null)return;
                    // Disabling the form stops the user from starting a capture or upload while
                    // the elevated helper is changing profile data.
                    Enabled=false;
                    try{
                        // WaitForExit blocks, so it runs on the thread pool and the UI thread
                        // stays free to repaint while awaiting.
                        await Task.Run(new Action(helper.WaitForExit));
                    }finally{
                        // The form can be disposed while the helper runs, so it is re-enabled only
                        // if it still exists.
                        if(!IsDisposed)Enabled=true;
                    }
                }
            }catch(Win32Exception ex){
                // 1223 is the Win32 code for an operation the user cancelled, which here means the
                // elevation prompt was declined; that gets an information message instead of a
                // warning.
                if(ex.NativeErrorCode==1223){
                    MessageBox.Show(this,"管理者権限の確認をキャンセルしました。通常の記録アプリはそのまま使えます。",
                        "ROの対応情報を更新",MessageBoxButtons.OK,MessageBoxIcon.Information);
                }else{
                    MessageBox.Show(this,"更新画面を起動できませんでした。","ROの対応情報を更新",
                        MessageBoxButtons.OK,MessageBoxIcon.Warning);
                }
            }catch(Exception){
                MessageBox.Show(this,"更新画面を起動できませんでした。","ROの対応情報を更新",
                    MessageBoxButtons.OK,MessageBoxIcon.Warning);
            }
        }
        /// <summary>
        /// Opens the search page through the shell's default browser; a failure is reported in the
        /// status line while the bar value is kept.
        /// </summary>
        private void OpenSearchPage(object sender,EventArgs e){
            try{
                Process.Start(new ProcessStartInfo{FileName="https://search.example/roshopwatcher/",UseShellExecute=true});
            }catch(Win32Exception){
                SetProgress(progressBar.Value,"検索ページを開けませんでした。ブラウザーを確認してください。");
            }catch(InvalidOperationException){
                SetProgress(progressBar.Value,"検索ページを開けませんでした。ブラウザーを確認してください。");
            }
        }
        /// <summary>
        /// Resets the per-capture clock, sound flag and sampler before asking the controller to
        /// start, and only switches the buttons and timer after Start returns without throwing.
        /// </summary>
        private void StartCapture(object sender,EventArgs e){
            try{
                // These resets must come before Start so that the first poll after a new start
                // never uses the previous capture's offset or sound flag.
                measurementEndSoundPlayed=false;
                recordingClock.Reset();recordingClockSynced=false;recordingOffsetSeconds=0;
                memorySampler.ResetForCapture();
                captureController.Start();
                startButton.Enabled=false;stopButton.Enabled=true;statusTimer.Start();
                SetProgress(0,"記録を開始しています。");
            }catch(Win32Exception){
                SetProgress(0,"管理者権限の確認が取り消されたか、PktMonを開始できませんでした。");
                statusTimer.Stop();memorySampler.EndCaptureDisplay(true);
                captureController.ReleaseSession();
                RefreshMemoryContextDisplay();
                startButton.Enabled=true;stopButton.Enabled=false;
            }catch(Exception){
                SetProgress(0,"記録を開始できませんでした。PktMonの状態と保存先を確認してください。");
                statusTimer.Stop();memorySampler.EndCaptureDisplay(true);
                captureController.ReleaseSession();
                RefreshMemoryContextDisplay();
                startButton.Enabled=true;stopButton.Enabled=false;
            }
        }
        /// <summary>
        /// Only records the stop request; the session itself finishes later, and
        /// RefreshCaptureStatus picks up the stages and the final state from the poll.
        /// </summary>
        private void StopCapture(object sender,EventArgs e){
            try{
                // If the request throws, the clock, sound and button below are left as they were
                // and only the error message is shown.
                captureController.RequestStop();
                recordingClock.Stop();
                PlayMeasurementEndSound();
                stopButton.Enabled=false;
                // At least 5 percent moves the phase out of Recording into Analyzing, and the
                // disabled Stop button makes RefreshCaptureStatus keep this message while the
                // state still reads capturing.
                SetProgress(Math.Max(progressBar.Value,5),"測定停止中です。PktMonの停止とファイル変換を待っています。");
            }catch(Exception){
                // The message tells the user that the measurement stops by itself within 300
                // seconds even if the app is closed.
                SetProgress(progressBar.Value,"停止要求を保存できませんでした。アプリを閉じても測定は300秒以内に自動停止します。");
            }
        }
        /// <summary>
        /// Polling handler that turns the controller's state into progress: a live capture shows
        /// elapsed seconds, starting shows its message, and any other status maps its stage to a
        /// percent until complete or error ends the session.
        /// </summary>
        private void RefreshCaptureStatus(object sender,EventArgs e){
            CaptureState state=captureController.ReadState();
            // The memory info is refreshed on every tick, and the danger warnings are allowed only
            // while the status is capturing.
            RefreshMemoryContextDisplay(state!=null && String.Equals(
                state.Status,"capturing",StringComparison.OrdinalIgnoreCase));
            // No state file yet: nothing more to show this tick.
            if(state==null)return;
            if(String.Equals(state.Status,"capturing",StringComparison.OrdinalIgnoreCase)){
                // Stop was already requested, so the "stopping" message set by StopCapture is kept
                // instead of the timer text.
                if(!stopButton.Enabled)return;
                // On the first capturing poll, the offset becomes the seconds since the state's
                // start time, so a session that began before this poll shows its true age; if the
                // time does not parse, the offset stays 0 and counting starts now.
                if(!recordingClockSynced){
                    DateTime startedAt;
                    if(DateTime.TryParse(state.StartedAtUtc,CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind,out startedAt)){
                        recordingOffsetSeconds=Math.Max(0,
                            (DateTime.UtcNow-startedAt.ToUniversalTime()).TotalSeconds);
                    }
                    // Restart from zero here, because the offset already covers everything before
                    // this moment.
                    recordingClock.Restart();
                    recordingClockSynced=true;
                }
                // Floor and clamp to 0 to 300; an offset of 12.4 with 3.7 s on the stopwatch shows
                // "016 / 300 秒", and clock skew that would give more than 300 still shows 300.
                int elapsed=(int)Math.Max(0,Math.Min(300,Math.Floor(
                    recordingOffsetSeconds+recordingClock.Elapsed.TotalSeconds)));
                SetProgress(0,elapsed.ToString("000",CultureInfo.InvariantCulture)+" / 300 秒");
                return;
            }
            if(String.Equals(state.Status,"starting",StringComparison.OrdinalIgnoreCase)){
                SetProgress(0,state.Message??"測定を開始しています。");
                return;
            }
            // Past capturing and starting, the stopping stages give 12 to 56 percent, complete
            // shows 58 and error drops to 0, which keeps a finished capture just below the 62 that
            // processing starts at.
            int percent=GetStageProgress(state.Stage);
            recordingClock.Stop();
            bool isTerminal=String.Equals(state.Status,"complete",StringComparison.OrdinalIgnoreCase)
                ||String.Equals(state.Status,"error",StringComparison.OrdinalIgnoreCase);
            bool failed=String.Equals(state.Status,"error",StringComparison.OrdinalIgnoreCase);
            SetProgress(failed?0:isTerminal?58:percent,state.Message??"処理中です。");
            // Non-terminal stages keep the timer running for the next poll.
            if(!isTerminal)return;
            statusTimer.Stop();
            PlayMeasurementEndSound();
            memorySampler.EndCaptureDisplay(failed);
            // A complete session whose pcapng file exists is handed to processing; the session is
            // released first, so HasSession is false when processing decides whether to allow
            // Start.
            if(String.Equals(state.Status,"complete",StringComparison.OrdinalIgnoreCase) &&
                !String.IsNullOrWhiteSpace(state.PcapngPath)&&File.Exists(state.PcapngPath)){
                captureController.ReleaseSession();
                startButton.Enabled=true;stopButton.Enabled=false;
                BeginCaptureProcessing(state.PcapngPath);
            }else{
                if(String.Equals(state.Status,"error",StringComparison.OrdinalIgnoreCase)){
                    captureController.CleanupFailedSession();
                }
                captureController.ReleaseSession();
                RefreshMemoryContextDisplay();
                startButton.Enabled=true;stopButton.Enabled=false;
            }
        }
        /// <summary>
        /// The manual profile button needs a seen missing profile and no session, parse or upload
        /// running; it is rechecked whenever one of these changes.
        /// </summary>
        private void RefreshMemoryProfileButton(){
            memoryProfileButton.Enabled=memoryProfileUnavailableSeen
                &&!captureController.HasSession&&!processingCapture&&!uploading;
        }
        private void RefreshMemoryContextDisplay(){ RefreshMemoryContextDisplay(false); }
        /// <summary>
        /// Reduces the sampler's detailed status strings to four display values: the two
        /// in-progress statuses become "確認中", "取得済み" is kept as is, three not-yet or not-captured
        /// statuses become "未取得", and anything else becomes "確認できません".
        /// </summary>
        private static string GetUserFacingReadStatus(string status){
            if(status=="メモリ読取中"||status=="管理者補助処理の起動待ち")return "確認中";
            if(status=="取得済み")return status;
            if(status=="未開始"||status=="未取得"||status=="この記録にはメモリ取得情報がありません")return "未取得";
            return "確認できません";
        }
        /// <summary>
        /// While a session exists, the sampler first reads its status from the session folder, and
        /// the chips and record text are then filled from the sampler's display state. The three
        /// danger statuses are shown only when captureActive is true; afterwards the label's color
        /// decides whether the warning panel replaces the record row.
        /// </summary>
        private void RefreshMemoryContextDisplay(bool captureActive){
            if(captureController.HasSession){
                memorySampler.ReadStatus(MemoryCaptureController.GetSessionDirectory(captureController.SessionId));
            }
            string server,map,readStatus,record;
            memorySampler.GetDisplayState(out server,out map,out readStatus,out record);
            serverChip.Value=String.IsNullOrWhiteSpace(server)?"未確認":server;
            mapChip.Value=String.IsNullOrWhiteSpace(map)?"未確認":map;
            recordChip.SetText(record);
            memoryStatusLabel.ForeColor=Ui.Muted;
            memoryStatusTip.SetToolTip(memoryStatusLabel,String.Empty);
            // This is the only place that records a missing profile, and only during a live
            // capture, so a stale status seen after stopping never enables the manual update.
            if(captureActive && readStatus=="対応情報がありません"){
                memoryProfileUnavailableSeen=true;
                memoryStatusLabel.Text="対応情報なし：停止後に手動更新";
                memoryStatusLabel.ForeColor=Ui.Danger;
                memoryStatusTip.SetToolTip(memoryStatusLabel,
                    "このROバージョンの対応情報がありません。記録を停止し「ROの対応情報を手動更新」を押してください。");
            }else if(captureActive && readStatus=="対応情報または読取値を確認できません"){
                memoryStatusLabel.Text="サーバー・マップ情報を確認できません";
                memoryStatusLabel.ForeColor=Ui.Danger;
                memoryStatusTip.SetToolTip(memoryStatusLabel,
                    "サーバー・マップ情報を確認できません。ROの起動状態を確認してください。");
            }else if(captureActive && readStatus=="ゲームへの読取権限がありません"){
                memoryStatusLabel.Text="ゲーム情報を読み取れません";
                memoryStatusLabel.ForeColor=Ui.Danger;
                memoryStatusTip.SetToolTip(memoryStatusLabel,"ROの情報を読み取る権限がありません。ROとアプリの起動方法を確認してください。");
            }else{
                memoryStatusLabel.Text="サーバー・マップ情報: "+GetUserFacingReadStatus(readStatus);
            }
            RefreshMemoryProfileButton();
            // The color was reset to Muted above, so Danger here means one of the three
            // live-capture warnings matched this call.
            if(memoryStatusLabel.ForeColor==Ui.Danger){
                memoryWarningTitle.Text=readStatus=="対応情報がありません"
                    ?"このROバージョンの対応情報がありません。"
                    :readStatus=="ゲームへの読取権限がありません"?"ゲーム情報を読み取れません"
                    :"ゲーム情報を確認できません";
                memoryWarningDetail.Text=readStatus=="対応情報がありません"
                    ?"対応情報は公開後にアプリが自動取得します。\n先に設定する場合は、記録を停止して「ROの対応情報を手動更新」を押してください。"
                    :"サーバー・マップ名を確認できません";
                // The warning panel and its title get the same tooltip as the hidden status label,
                // so the hint stays reachable while the row is hidden.
                memoryStatusTip.SetToolTip(memoryWarningPanel,memoryStatusTip.GetToolTip(memoryStatusLabel));
                memoryStatusTip.SetToolTip(memoryWarningTitle,memoryStatusTip.GetToolTip(memoryStatusLabel));
                memoryRecordRow.Visible=false;memoryWarningPanel.Visible=true;memoryWarningPanel.BringToFront();
            }else{
                memoryWarningPanel.Visible=false;memoryRecordRow.Visible=true;
            }
        }
        /// <summary>
        /// Maps a stopping or conversion stage name to a percent; an unknown or null stage gives 0.
        /// </summary>
        private static int GetStageProgress(string stage){
            switch(stage){
                case "pktmon_stop":return 12;
                case "checking_loss":return 24;
                case "resolve_etl":return 36;
                case "etl_stats":
                    return 46;
                case "convert":return 56;
                default:return 0;
            }
        }
        /// <summary>
        /// Single entry point for status text and bar value: clamps the percent into the bar's
        /// range, keeps both for UpdatePhase and redraws the phase; a null message becomes empty.
        /// </summary>
        private void SetProgress(int percent,string message){
            int value=Math.Max(progressBar.Minimum,Math.Min(progressBar.Maximum,percent));
            lastPercent=value;lastMessage=message??"";
            statusLabel.Text=lastMessage;
            progressBar.Value=value;UpdatePhase();
        }
        /// <summary>
        /// Derives the phase and step from lastPercent, lastMessage, the Stop button and the upload
        /// flag, checking in a fixed order where a failure message wins over everything. The bands
        /// are 0 idle or recording, 1 to 81 analyzing, 82 to 89 saving, 90 to 99 pending send or
        /// sending, and 100 done.
        /// </summary>
        private void UpdatePhase(){
            UiPhase phase;int step;int percent=lastPercent;
            if(IsFailureMessage(lastMessage)){
                phase=UiPhase.Attention;
                // A failure is shown at the step its percent falls in: 0 to 61 is record, 62 to 81
                // analyze, 82 to 89 save, 90 and above send; an upload failure at 90 gives step 3.
                step=percent<62?0:percent<82?1:percent<90?2:3;
            }else if(stopButton.Enabled && percent==0){
                phase=UiPhase.Recording;step=0;
            }else if(uploading&&percent>=90&&percent<100){
                phase=UiPhase.Sending;step=3;
            }else if(percent>=100){
                phase=UiPhase.Done;step=4;
            }else if(percent==0){
                phase=UiPhase.Idle;step=-1;
            }else if(percent<82){
                phase=UiPhase.Analyzing;step=1;
            }else if(percent<90){
                phase=UiPhase.Saving;step=2;
            }else{
                phase=UiPhase.PendingSend;step=3;
            }
            progressBar.SetPhase(phase,step);statePill.SetPhase(phase);
            // The large accent-colored time is used only once the clock has been synced to a
            // capturing state, so the "starting" message keeps the normal font.
            bool emphasized=phase==UiPhase.Recording&&recordingClockSynced;
            statusLabel.Font=emphasized?recordingTimeFont:statusMessageFont;
            statusLabel.ForeColor=emphasized?Ui.Accent:Ui.Text;
            // Done shows its own text, steps 0 to 3 show "手順 n / 4" with the step name, and idle
            // (step -1) shows the waiting text.
            stageLabel.Text=phase==UiPhase.Done?"完了":step>=0&&step<4
                ?"手順 "+(step+1)+" / 4  "+new[]{"記録","解析","保存","送信"}[step]
                :"待機中";
            if(emphasized)stageLabel.Text="手順 1 / 4  記録中 · 経過時間";
        }
        /// <summary>
        /// Treats a message as a failure when it contains any of a fixed set of Japanese failure
        /// phrases, compared ordinally; this drives the Attention phase, so new error messages need
        /// one of these phrases.
        /// </summary>
        private static bool IsFailureMessage(string message){
            if(String.IsNullOrEmpty(message))return false;
            string[] signs={"できませんでした","できません","失敗","取り消され","見つかりません","停止しています"};
            foreach(string sign in signs){
                if(message.IndexOf(sign,StringComparison.Ordinal)>=0)return true;
            }
            return false;
        }
        /// <summary>
        /// Lets the user choose the log folder, starting from the current one if it exists and
        /// otherwise from the default data root, and saves right away when a folder is chosen.
        /// </summary>
        private void ChooseLogDirectory(object sender,EventArgs e){
            using(var browser=new FolderBrowserDialog()){
                browser.Description="ログを保存するフォルダーを選択してください。";
                browser.SelectedPath=Directory.Exists(logDirectoryLabel.Text)
                    ?logDirectoryLabel.Text:AppPaths.DefaultDataRoot;
                if(browser.ShowDialog(this)==DialogResult.OK){
                    settings.LogDirectory=browser.SelectedPath;
                    logDirectoryLabel.Text=settings.LogDirectory;
                    SaveSettings(sender,e);
                }
            }
        }
        private void OpenLogDirectory(object sender,EventArgs e){
            try{
                // An empty or whitespace setting falls back to the default folder; the directory
                // is created first so the shell has a real folder to open.
                string folder=Path.GetFullPath(String.IsNullOrWhiteSpace(settings.LogDirectory)
                    ?ClientSettings.CreateDefault().LogDirectory:settings.LogDirectory);
                Directory.CreateDirectory(folder);
                Process.Start(new ProcessStartInfo{FileName=folder,UseShellExecute=true});
            }catch(Exception){
                statusLabel.Text="ログ保存先を開けませんでした。保存先の設定とアクセス権を確認してください。";
            }
        }
        /// <summary>
        /// Copies the log checkbox and folder label into settings before writing, so every caller
        /// persists the current state of both controls; only IO and access errors are caught and
        /// reported.
        /// </summary>
        private void SaveSettings(object sender,EventArgs e){
            settings.SaveDiagnosticLogs=saveLogsCheckBox.Checked;settings.LogDirectory=logDirectoryLabel.Text;
            try{ClientSettingsStore.Save(settings);}
            catch(IOException){statusLabel.Text="設定を保存できませんでした。保存先へのアクセスを確認してください。";}
            catch(UnauthorizedAccessException){statusLabel.Text="設定を保存できませんでした。保存先へのアクセスを確認してください。";}
        }
        /// <summary>
        /// Processes just the first pending capture; each processing continuation calls this again,
        /// so pending captures are handled one after another.
        /// </summary>
        private void StartNextPendingCapture(){
            if(processingCapture)return;
            var captures=MemoryCaptureController.FindPendingCompletedCaptures();
            if(captures.Count==0)return;
            BeginCaptureProcessing(captures[0]);
        }
        /// <summary>
        /// Parses one capture file on the thread pool, saves the outbox, keeps logs and marks the
        /// capture processed, then reports back on the UI thread. Any failure during parsing or
        /// saving deletes the capture through the controller and returns an Error result; a failure
        /// only while marking still returns the saved data with CleanupWarning.
        /// </summary>
        private void BeginCaptureProcessing(string capturePath){
            // A second call while one capture is being processed is ignored; the continuation
            // picks up the rest.
            if(processingCapture)return;
            processingCapture=true;
            startButton.Enabled=false;
            SetProgress(62,"露店情報を読み込み、解析しています。");
            var task=Task.Run(delegate{
                CaptureParseResult result;OutboxWriteResult saved=null;
                bool logWarning=false;bool experimentOnly=false;string experimentMessage=null;
                try{
                    // An experiment.json beside the capture marks it local-only: it is parsed and
                    // reported, but nothing is written to the outbox, so nothing is uploaded.
                    experimentOnly=File.Exists(Path.Combine(Path.GetDirectoryName(capturePath),
                        "experiment.json"));
                    if(experimentOnly)experimentMessage=
                        "過去の試験記録をローカル解析しました（送信なし）。";
                    // The sampler reads the session's journal before parsing and is applied to the
                    // parse result right after, so server and map data can be attached to the
                    // result.
                    memorySampler.ImportJournal(Path.GetDirectoryName(capturePath));
                    result=PcapngParser.Parse(capturePath);
                    memorySampler.Apply(result);
                    // Progress is posted to the UI thread; the handle check is needed because
                    // BeginInvoke throws on a form without a window handle.
                    if(!IsDisposed&&IsHandleCreated)BeginInvoke(new Action(delegate{
                        RefreshMemoryContextDisplay();
                        SetProgress(82,"解析が完了しました。ローカルJSONを保存しています。");
                    }));
                    // For an experiment a result is built by hand that counts the parsed shops and
                    // points at the session folder, instead of writing outbox files.
                    saved=experimentOnly?new OutboxWriteResult{
                        ObservationCount=result.Shops.Count,
                        DirectoryPath=Path.GetDirectoryName(capturePath)
                    }:LocalOutbox.Save(result);
                    string sessionDir=Path.GetDirectoryName(capturePath);
                    // Both copies are attempted; a failure in either, or in the diagnostic write,
                    // only sets logWarning, and the saved data is still treated as success.
                    bool preservedUserLogs=MemoryCaptureController.TryPreserveUserCaptureLogs(sessionDir);
                    bool preservedOutbox=experimentOnly||MemoryCaptureController.TryPreserveOutboxFiles(
                        sessionDir,saved.FilePaths,settings);
                    logWarning=!preservedUserLogs||!preservedOutbox;
                    if(!MemoryCaptureHelper.WriteProcessingDiagnostic(result,saved,settings))logWarning=true;
                }catch(Exception ex){
                    MemoryCaptureHelper.WriteParseDiagnostic(ex);
                    bool preserved=MemoryCaptureController.DeleteFailedParseCapture(capturePath);
                    return new CaptureProcessingResult{Error=ex,CaptureRetainedOnError=!preserved};
                }
                try{
                    // Marks the capture with "no_shop_listings" when no observation was saved,
                    // otherwise "outbox_saved", with the counts, so it is not found as pending
                    // again.
                    MemoryCaptureController.MarkCaptureProcessed(capturePath,
                        saved.ObservationCount==0?"no_shop_listings":"outbox_saved",
                        saved.ObservationCount,saved.BatchCount,saved.OversizeObservationCount);
                    return new CaptureProcessingResult{Saved=saved,ParseResult=result,
                        LogWarning=logWarning,ExperimentMessage=experimentMessage};
                }catch(Exception ex){
                    MemoryCaptureHelper.WriteParseDiagnostic(ex);
                    MemoryCaptureController.DeleteFailedParseCapture(capturePath);
                    return new CaptureProcessingResult{Saved=saved,ParseResult=result,
                        CleanupWarning=true,LogWarning=logWarning,
                        ExperimentMessage=experimentMessage};
                }
            });
            // Runs on a pool thread after the task and posts all UI work to the form's thread.
            task.ContinueWith(delegate(Task<CaptureProcessingResult> t){
                // A form closed during parsing gets no update.
                if(IsDisposed)return;
                BeginInvoke(new Action(delegate{
                    // Start is re-enabled only when no session is live, and the profile button is
                    // rechecked now that processing has ended.
                    processingCapture=false;RefreshMemoryProfileButton();startButton.Enabled=!captureController.HasSession;
                    // A faulted task returns early, so it starts neither an upload nor the next
                    // pending capture.
                    if(t.IsFaulted){
                        SetProgress(0,"解析に失敗しました。キャプチャを保持した可能性があるため、ログ保存先を確認してください。");
                        return;
                    }else if(t.Result.Error!=null){
                        SetProgress(0,t.Result.CaptureRetainedOnError?
                            "解析に失敗し、ログ保存を確認できないため元キャプチャを残しました。保存先と空き容量を確認してください。":
                            "解析に失敗しました。キャプチャを削除し、ログ設定に応じてエラー情報を保存しました。");
                    }else if(t.Result.ExperimentMessage!=null){
                        SetProgress(100,t.Result.ExperimentMessage);
                    }else if(t.Result.CleanupWarning){
                        SetProgress(90,"未送信JSONは作成済みです。キャプチャを削除しましたが、処理記録の保存に失敗しました。");
                    }else if(t.Result.Saved.ObservationCount==0 && t.Result.ParseResult.RejectedListingCount==0){
                        SetProgress(100,"商品一覧を含む露店情報はありませんでした。キャプチャを削除しました。");
                    }else if(t.Result.Saved.ObservationCount==0){
                        MemoryCaptureHelper.WriteParseDiagnostic(new InvalidDataException("listing_incomplete"));
                        SetProgress(0,"露店商品一覧を完全に解析できませんでした。キャプチャを削除し、ログ設定に応じてエラー情報を保存しました。");
                    }else{
                        SetProgress(90,String.Format(CultureInfo.InvariantCulture,
                            "ローカルJSONを{0}件作成しました（送信可能{1}ファイル、サイズ超過で保留{2}件、未送信）。保存先: {3}",
                            t.Result.Saved.ObservationCount,t.Result.Saved.BatchCount,
                            t.Result.Saved.OversizeObservationCount,t.Result.Saved.DirectoryPath));
                    }
                    if(t.Result.LogWarning){
                        MessageBox.Show(this,"露店情報は保存しましたが、ログを保存できませんでした。ログ保存先の空き容量と書き込み権限を確認してください。",
                            "ログ保存失敗",MessageBoxButtons.OK,MessageBoxIcon.Warning);
                    }
                    // An upload starts only when at least one sendable batch file was written. A
                    // result holding only oversize observations does not start one, unless an
                    // outbox was already waiting at start.
                    if(t.Result.Error==null && t.Result.Saved!=null && t.Result.Saved.BatchCount>0 || uploadAfterStartupCapture){
                        uploadAfterStartupCapture=false;StartUploading(false);
                    }
                    // Looks for more pending captures only after this one was marked, so the same
                    // capture is not picked up again.
                    var captures=MemoryCaptureController.FindPendingCompletedCaptures();
                    if(captures.Count>0)StartNextPendingCapture();
                })); 
            });
        }
        /// <summary>
        /// Carries the background outcome to the UI continuation; Error set means parsing or saving
        /// failed, otherwise Saved and ParseResult hold the data and the flags add warnings.
        /// </summary>
        private sealed class CaptureProcessingResult{
            public OutboxWriteResult Saved;
            public CaptureParseResult ParseResult;
            public Exception Error;
            public bool CleanupWarning;
            public bool LogWarning;
            public bool CaptureRetainedOnError;
            public string ExperimentMessage;
        }
        /// <summary>
        /// Sends the outbox through the upload service, guarded so only one upload runs; progress
        /// reports go through SetProgress, and the resend button is disabled until the upload ends.
        /// </summary>
        private async void StartUploading(bool manual){
            if(uploading)return;
            uploading=true;resendButton.Enabled=false;
            bool receiptSoundPlayed=false;
            // Progress is created on the UI thread, so these callbacks run there and may touch
            // controls directly.
            Action<UploadProgress> reportProgress=delegate(UploadProgress p){
                if(!IsDisposed)SetProgress(p.Percent,p.Message);
                // The receipt sound plays once per upload call, on the first report where the
                // server accepted data.
                if(p.ServerAccepted&&!receiptSoundPlayed){
                    receiptSoundPlayed=true;
                    SoundEffects.ServerUploadCompleted(ReportSoundFailure);
                }
            };
            // Cancellation comes from the lifetime token when the form closes and is ignored.
            try{await uploader.SendPending(settings,manual,
                new Progress<UploadProgress>(reportProgress),lifetime.Token);}
            catch(OperationCanceledException){}
            catch(Exception){
                if(!IsDisposed)SetProgress(90,"送信できませんでした。データは保存されています。［今すぐ再送］できます。");
            }finally{
                uploading=false;
                if(!IsDisposed){resendButton.Enabled=true;RefreshMemoryProfileButton();UpdatePhase();}
            }
        }
        /// <summary>
        /// Plays the end-of-measurement sound once per capture; any sound error is reported through
        /// ReportSoundFailure.
        /// </summary>
        private void PlayMeasurementEndSound(){
            if(measurementEndSoundPlayed)return;
            measurementEndSoundPlayed=true;
            SoundEffects.MeasurementEnded(ReportSoundFailure);
        }
        /// <summary>
        /// Sound errors may be reported from another thread, so the message is posted to the UI
        /// thread; a form that is closing or has no handle gets nothing.
        /// </summary>
        private void ReportSoundFailure(string message){
            if(IsDisposed||!IsHandleCreated){
                return;
            }
            // The handle can go away between the check and BeginInvoke, which then throws
            // InvalidOperationException; that case is ignored.
            try{
                BeginInvoke(new Action(delegate{
                    if(!IsDisposed){
                        SetProgress(progressBar.Value,message);
                    }
                }));
            }catch(InvalidOperationException){
            }
        }
        /// <summary>
        /// Updates compatibility profiles in the background; its status messages are written
        /// straight to the status label, so lastMessage and the phase stay as they are.
        /// </summary>
        private async void UpdateProfile(){
            if(updatingProfile)return;
            updatingProfile=true;
            try{
                await CompatibilityProfiles.Update(delegate(string message){
                    // Messages are shown only while idle, so a profile check never overwrites
                    // capture, parse or upload status.
                    if(!IsDisposed && !captureController.HasSession && !processingCapture && !uploading)
                        statusLabel.Text=message;},lifetime.Token);
            }catch(OperationCanceledException){}
            finally{updatingProfile=false;}
        }
        /// <summary>
        /// On close, stops both timers, cancels the upload and profile work, and disposes the
        /// sampler; a live session only gets a stop request, whose errors are swallowed so closing
        /// always goes on.
        /// </summary>
        private void HandleFormClosing(object sender,FormClosingEventArgs e){
            statusTimer.Stop();profileTimer.Stop();lifetime.Cancel();memorySampler.Dispose();
            if(captureController.HasSession){
                try{captureController.RequestStop();}catch{}
            }
        }
    }
}
