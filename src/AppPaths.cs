/*
 * Builds the client's file locations under the per-user local application data folder. Each path
 * is recomputed on every read. The settings file and the capture runs folder both sit under
 * DefaultDataRoot.
 */
using System;
using System.IO;

namespace RoShopWatcher.Client
{
    internal static class AppPaths
    {
        public const string ServerBaseUrl = "https://shopwatch-server.example/roshopwatcher/";

        public static string DefaultDataRoot
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "RoShopWatcher");
            }
        }

        public static string SettingsFile
        {
            get
            {
                return Path.Combine(DefaultDataRoot, "client-settings.json");
            }
        }

        public static string CaptureRunsRoot
        {
            get
            {
                // Nested two levels below the data root; nothing here creates these folders, so
                // the callers must.
                return Path.Combine(DefaultDataRoot, "captures", "pktmon_memory_runs");
            }
        }
    }
}
