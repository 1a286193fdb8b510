/*
 * Keeps the user's options and stores them as UTF-8 JSON in the settings file. Load falls back to
 * CreateDefault when the file is missing, cannot be read or has no log directory. Save writes a
 * temporary file first and then swaps it into place.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Web.Script.Serialization;

namespace RoShopWatcher.Client
{
    [Serializable]
    internal sealed class ClientSettings
    {
        /// <summary>
        /// Turns on AutoRetry and RoTrafficOnly, so a deserialized file that lacks those keys keeps
        /// them on; CreateDefault relies on this value for AutoRetry.
        /// </summary>
        public ClientSettings()
        {
            AutoRetry = true;
            RoTrafficOnly = true;
        }

        [DisplayName("自動再送（最大3回）")]
        public bool AutoRetry { get; set; }

        public bool SaveDiagnosticLogs { get; set; }

        public string LogDirectory { get; set; }

        public static ClientSettings CreateDefault()
        {
            return new ClientSettings
            {
                SaveDiagnosticLogs = false,
                RoTrafficOnly = true,
                LogDirectory = Path.Combine(AppPaths.DefaultDataRoot, "logs")
            };
        }

        [Browsable(false)]
        public bool RoTrafficOnly { get; set; }
    }

    internal static class ClientSettingsStore
    {
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        public static ClientSettings Load()
        {
            ClientSettings defaults = ClientSettings.CreateDefault();
            string path = AppPaths.SettingsFile;
            if (!File.Exists(path))
            {
                return defaults;
            }

            try
            {
                ClientSettings loaded = Serializer.Deserialize<ClientSettings>(
                    File.ReadAllText(path, System.Text.Encoding.UTF8));
                // A blank LogDirectory throws away the whole loaded object, including its other
                // choices.
                if (loaded == null || String.IsNullOrWhiteSpace(loaded.LogDirectory))
                {
                    return defaults;
                }

                return loaded;
            }
            catch (Exception)
            {
                // Any read or parse error gives the defaults instead of propagating.
                return defaults;
            }
        }

        public static void Save(ClientSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            string dir = AppPaths.DefaultDataRoot;
            Directory.CreateDirectory(dir);
            string path = AppPaths.SettingsFile;
            string tmp = path + ".tmp";
            string json = Serializer.Serialize(settings);
            // Written without a byte order mark; Load reads it back as UTF-8.
            File.WriteAllText(tmp, json, new System.Text.UTF8Encoding(false));
            // File.Replace needs an existing target, so the first save uses Move instead.
            if (File.Exists(path))
            {
                File.Replace(tmp, path, null);
            }
            else
            {
                File.Move(tmp, path);
            }
        }
    }
}
