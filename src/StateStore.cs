/*
 * Keeps AppLocalState as one JSON file in the working directory (Program anchors it at the
 * executable's folder), and the downloaded MP4 files in a folder beside it.
 */
using System;
using System.IO;

namespace PelnoNo
{
    public static class StateStore
    {
        private const string StateFileName = "qualalin_state.json";

        private static string StatePath => Path.Combine(Environment.CurrentDirectory, StateFileName);

        /// <summary>
        /// Created on first use, so a caller can write into it at once.
        /// </summary>
        public static string DownloadsDir
        {
            get
            {
                string dir = Path.Combine(Environment.CurrentDirectory, "Downloads");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// A missing or unreadable file gives a fresh state. A state without a device id gets a new
        /// one, which is saved at once so the id stays the same on the next run.
        /// </summary>
        public static AppLocalState Load()
        {
            AppLocalState state = null;
            try
            {
                if (File.Exists(StatePath)) state = JsonHelper.NewSerializer().Deserialize<AppLocalState>(File.ReadAllText(StatePath));
            }
            catch { }
            state = state ?? new AppLocalState();
            if (string.IsNullOrEmpty(state.DeviceId))
            {
                state.DeviceId = Guid.NewGuid().ToString("N");
                Save(state);
            }
            return state;
        }

        /// <summary>
        /// Failures to write are swallowed; the state stays in memory.
        /// </summary>
        public static void Save(AppLocalState state)
        {
            try { File.WriteAllText(StatePath, JsonHelper.Serialize(state)); }
            catch { }
        }
    }
}
