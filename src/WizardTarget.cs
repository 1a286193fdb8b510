/*
 * Holds one chosen Ragexe process ID and renders it as text; PID 1234 gives "Ragexe.exe  (PID
 * 1234)".
 */
using System.Net.Sockets;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RoShopWatcher.Client
{
    internal sealed class WizardTarget
    {
        public WizardTarget(int processId)
        {
            ProcessId = processId;
        }

        public int ProcessId { get; private set; }

        public override string ToString()
        {
            return "Ragexe.exe  (PID " + ProcessId + ")";
        }
    }
}
