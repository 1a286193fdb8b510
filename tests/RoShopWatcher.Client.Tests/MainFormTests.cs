/*
 * Drives the main window on a dedicated UI thread and checks that its buttons have click handlers,
 * start enabled or disabled as expected, and that its check boxes save settings at once. All,
 * PumpUntil and OnUiThread are shared with the wizard test: OnUiThread queues work to the single
 * STA thread, PumpUntil runs that thread's message loop while waiting, and All walks a control
 * tree.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RoShopWatcher.Client.Tests
{
    public class MainFormTests
    {
        internal static IEnumerable<Control> All(Control parent)
        {
            // Depth first: each control comes right before its own descendants.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        // Mono keeps a control's Click handlers in its Events list under Control.ClickEvent.
        private static Delegate ClickHandler(Control control)
        {
            // Reads the control's non-public Events list and looks up the entry under the static
            // ClickEvent key; null means no Click handler was added.
            var events = (EventHandlerList)typeof(Component).GetProperty("Events", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(control);
            return events[typeof(Control).GetField("ClickEvent", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)];
        }

        internal static void PumpUntil(Func<bool> done)
        {
            // Calls DoEvents every 10 ms until done returns true or 10 seconds pass, and returns
            // on timeout without failing.
            for (var end = DateTime.UtcNow.AddSeconds(10); !done() && DateTime.UtcNow < end; Thread.Sleep(10)) Application.DoEvents();
        }

        /// <summary>
        /// The windows run on one STA thread with the Forms synchronization context, as under
        /// Application.Run, so the form's async continuations come back to it. It is one thread for
        /// all tests because Mono's context posts through a control made on the first thread that
        /// used it.
        /// </summary>
        private static readonly BlockingCollection<Action> UiWork = StartUiThread();

        private static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                // Runs queued actions one after another for the life of the process; as a
                // background thread it does not keep the test process alive.
                foreach (var body in work.GetConsumingEnumerable()) body();
            }) { IsBackground = true };
            // Windows Forms needs a single-threaded apartment, and it has to be set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        internal static void OnUiThread(Action body)
        {
            Exception failure = null;
            using (var done = new ManualResetEventSlim())
            {
                // Any exception is kept and done is set in finally, so the waiting test thread
                // always wakes.
                UiWork.Add(() => { try { body(); } catch (Exception ex) { failure = ex; } finally { done.Set(); } });
                // Blocks until the action ends; an action that itself called OnUiThread would wait
                // forever on the busy UI thread.
                done.Wait();
            }
            // Rethrows the UI thread's exception as the inner exception, so xUnit reports the test
            // as failed.
            if (failure != null) throw new Exception("UI thread failed", failure);
        }

        [Fact]
        public void OpensWithItsButtonsAndSettingsWired()
        {
            var logs = Path.Combine(Path.GetTempPath(), "rsw-logs-" + Guid.NewGuid().ToString("N"));
            // ScratchFiles covers the data, outbox and profile folders, together with the settings
            // file and official.json, for the length of the test.
            using (new ScratchFiles(new[] { AppPaths.DefaultDataRoot, LocalOutbox.DefaultDirectory, CompatibilityProfiles.DirectoryPath },
                AppPaths.SettingsFile, Path.Combine(CompatibilityProfiles.DirectoryPath, "official.json")))
            {
                try
                {
                    OnUiThread(() =>
                    {
                        using (var form = new MainForm(new ClientSettings { LogDirectory = logs }))
                        {
                            var controls = All(form).ToList();
                            // Every text a label shows, as profile messages may overwrite the status line at any time.
                            var shown = new List<string>();
                            foreach (var label in controls.OfType<Label>()) label.TextChanged += (s, e) => shown.Add(((Label)s).Text);
                            form.Show();
                            // Shown sends the waiting outbox at once.
                            PumpUntil(() => shown.Contains("未送信データはありません。"));
                            Assert.Contains("未送信データはありません。", shown);
                            var buttons = controls.OfType<Button>().ToDictionary(b => b.Text);
                            // Each listed button must have at least one Click handler attached.
                            foreach (var text in new[] { "記録開始", "測定停止", "今すぐ再送", "検索ページ", "ROの対応情報を手動更新", "選択", "保存先を開く" })
                                Assert.True(ClickHandler(buttons[text]) != null, text);
                            Assert.True(buttons["記録開始"].Enabled);
                            Assert.False(buttons["測定停止"].Enabled);
                            // At first only recording start is enabled; the stop and manual-update
                            // buttons start disabled.
                            Assert.False(buttons["ROの対応情報を手動更新"].Enabled);

                            var boxes = controls.OfType<CheckBox>().ToList();
                            boxes.Single(b => b.Text == "送信失敗時に自動再送").Checked = false;
                            boxes.Single(b => b.Text == "記録ファイルも保存する").Checked = true;
                            boxes.Single(b => b.Text.StartsWith("RO通信だけ")).Checked = false;
                            // Each check box change is saved right away: a fresh Load sees all
                            // three values, and the log folder given to the form is kept.
                            var saved = ClientSettingsStore.Load();
                            Assert.False(saved.AutoRetry);
                            Assert.True(saved.SaveDiagnosticLogs);
                            Assert.False(saved.RoTrafficOnly);
                            Assert.Equal(logs, saved.LogDirectory);

                            // Under Mono no browser or folder window opens: the form reports it in its status line.
                            buttons["検索ページ"].PerformClick();
                            Assert.Contains("検索ページを開けませんでした。ブラウザーを確認してください。", shown);
                            buttons["保存先を開く"].PerformClick();
                            // 保存先を開く creates the log folder even though no folder window opens.
                            Assert.True(Directory.Exists(logs));
                            // Cleared so that the next wait sees only texts from the resend.
                            shown.Clear();
                            buttons["今すぐ再送"].PerformClick();
                            PumpUntil(() => shown.Contains("未送信データはありません。"));
                            Assert.Contains("未送信データはありません。", shown);
                            form.Close();
                        }
                    });
                }
                finally
                {
                    // The log folder lies outside the scratch folders, so it is removed here.
                    if (Directory.Exists(logs)) Directory.Delete(logs, true);
                }
            }
        }
    }
}
