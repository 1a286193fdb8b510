/*
 * Holds one capture session's status as plain settable properties with no checks. The exit code,
 * PID and start ticks are nullable, so an unset value can be told apart from zero.
 */
namespace RoShopWatcher.Client
{
    internal sealed class CaptureState
    {
        public string SessionId { get; set; }
        public string Status { get; set; }
        public string Stage { get; set; }
        public string Message { get; set; }
        public string StartedAtUtc { get; set; }
        public string StoppedAtUtc { get; set; }
        public string PcapngPath { get; set; }
        public int? PktmonExitCode { get; set; }
        public int? HelperPid { get; set; }
        public long? HelperStartUtcTicks { get; set; }
    }
}
