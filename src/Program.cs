using System;
using System.Security.Principal;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace RoShopWatcher.Client
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // The helper and wizard modes are checked before the administrator check, so they also
            // run when elevated.
            if (args != null && args.Length > 0 && String.Equals(args[0], "--memory-capture-helper", StringComparison.Ordinal))
                return MemoryCaptureController.RunHelper(args);
            if (args != null && args.Length > 0 && String.Equals(args[0], "--memory-profile-wizard", StringComparison.Ordinal))
                return MemoryProfileWizard.Run();
            if (!CanStartUi())
            {
                MessageBox.Show(
                    "アプリ全体を管理者として実行せず、通常の方法で起動してください。記録に必要な確認は開始時に表示します。",
                    "RoShopWatcher", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Exit code 3 means the start was refused because the process is elevated.
                return 3;
            }

            Application.EnableVisualStyles();
            // This must run before the first window is created, or it throws.
            Application.SetCompatibleTextRenderingDefault(false);

            ClientSettings settings = ClientSettingsStore.Load();
            System.Collections.Generic.List<string> pendingCaptures =
                MemoryCaptureController.FindPendingCompletedCaptures();
            // Cleanup gets the pending completed captures and runs before the main form opens.
            StartupCleanup.Run(settings, pendingCaptures);

            Application.Run(new MainForm(settings));
            return 0;
        }

        /// <summary>
        /// True only when the token is not in the Administrators role. Under UAC an administrator's
        /// unelevated token is not in the role, so only elevated starts are refused.
        /// </summary>
        internal static bool CanStartUi()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return !principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    internal enum UiPhase
    {
        Idle,
        Recording,
        Analyzing,
        Saving,
        PendingSend,
        Sending,
        Done,
        Attention,
    }

    internal enum UiIconKind
    {
        Play,
        Refresh,
        External,
        Folder,
        Globe,
        Pin,
        Search,
        Signal,
        Save,
        CloudUp,
        Cloud,
        Monitor,
    }
}
