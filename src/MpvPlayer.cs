/*
 * The video player: a thin wrapper over libmpv's C API (client.h) through P/Invoke. It draws into the
 * window handle given to the constructor and answers the player overlay's calls (load, tracks,
 * position, buffering, pause, seek). Strings cross to libmpv as UTF-8; unavailable values read as 0
 * or false. Mono maps libmpv-2.dll to libmpv.so.2 through App.config.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace PelnoNo
{
    /// <summary>
    /// One audio or subtitle track of the loaded media, as listed in mpv's track-list.
    /// </summary>
    public class MpvTrack
    {
        public int Id { get; set; }
        public string Type { get; set; }
        public string Label { get; set; }
        public bool Selected { get; set; }
    }

    public class MpvPlayer : IDisposable
    {
        private const string Lib = "libmpv-2.dll";
        private const int FormatFlag = 3, FormatInt64 = 4, FormatDouble = 5;

        [DllImport(Lib)] private static extern IntPtr mpv_create();
        [DllImport(Lib)] private static extern int mpv_initialize(IntPtr ctx);
        [DllImport(Lib)] private static extern void mpv_terminate_destroy(IntPtr ctx);
        [DllImport(Lib)] private static extern int mpv_set_option_string(IntPtr ctx, byte[] name, byte[] data);
        [DllImport(Lib)] private static extern int mpv_set_property_string(IntPtr ctx, byte[] name, byte[] data);
        [DllImport(Lib)] private static extern int mpv_get_property(IntPtr ctx, byte[] name, int format, out double data);
        [DllImport(Lib)] private static extern int mpv_get_property(IntPtr ctx, byte[] name, int format, out long data);
        [DllImport(Lib)] private static extern int mpv_get_property(IntPtr ctx, byte[] name, int format, out int data);
        [DllImport(Lib)] private static extern IntPtr mpv_get_property_string(IntPtr ctx, byte[] name);
        [DllImport(Lib)] private static extern void mpv_free(IntPtr data);
        [DllImport(Lib)] private static extern int mpv_command(IntPtr ctx, IntPtr[] args);
        [DllImport(Lib)] private static extern IntPtr mpv_wait_event(IntPtr ctx, double timeout);

        private IntPtr _handle;
        private bool _initialized;
        private List<MpvTrack> _tracks = new List<MpvTrack>();

        /// <summary>
        /// Creates and starts the player at once, so the pause calls work before any media loads.
        /// A wid of zero embeds nothing (mpv then uses its own window, if it needs one at all).
        /// </summary>
        public MpvPlayer(IntPtr wid)
        {
            _handle = mpv_create();
            if (_handle == IntPtr.Zero) throw new InvalidOperationException("libmpv could not create a player.");
            if (wid != IntPtr.Zero) mpv_set_option_string(_handle, Utf8("wid"), Utf8(wid.ToInt64().ToString(CultureInfo.InvariantCulture)));
            // A finished file stays loaded, paused on its last frame with its duration.
            mpv_set_option_string(_handle, Utf8("keep-open"), Utf8("yes"));
            Initialize();
        }

        /// <summary>
        /// Starts the core on the first call; every call (one per launch) leaves the player unpaused,
        /// so a launch after a pause starts playing.
        /// </summary>
        public void Initialize()
        {
            if (!_initialized && mpv_initialize(_handle) < 0) throw new InvalidOperationException("libmpv could not start.");
            _initialized = true;
            SetPaused(false);
        }

        /// <summary>
        /// Sends the headers as HTTP header fields and a non-empty key to the demuxer as its
        /// decryption key, then replaces whatever plays with the URL.
        /// </summary>
        public void LoadMedia(string url, string licenseKey, Dictionary<string, string> headers)
        {
            Command("change-list", "http-header-fields", "clr", "");
            foreach (var h in headers ?? new Dictionary<string, string>())
                Command("change-list", "http-header-fields", "append", h.Key + ": " + h.Value);
            SetString("demuxer-lavf-o", string.IsNullOrEmpty(licenseKey) ? "" : "decryption_key=" + licenseKey);
            Command("loadfile", url, "replace");
        }

        /// <summary>
        /// Drains libmpv's pending events (nothing here waits for them) and re-reads the track list.
        /// </summary>
        public void PollTracks()
        {
            while (Marshal.ReadInt32(mpv_wait_event(_handle, 0)) != 0) { }
            var tracks = new List<MpvTrack>();
            int count = (int)GetLong("track-list/count");
            for (int i = 0; i < count; i++)
            {
                string p = "track-list/" + i + "/";
                tracks.Add(new MpvTrack {
                    Id = (int)GetLong(p + "id"),
                    Type = GetString(p + "type"),
                    Label = GetString(p + "title") ?? GetString(p + "lang") ?? GetString(p + "codec") ?? "",
                    Selected = GetFlag(p + "selected")
                });
            }
            _tracks = tracks;
        }

        /// <summary>
        /// The current tracks of one type, "audio" or "sub".
        /// </summary>
        public List<MpvTrack> GetTracks(string type)
        {
            PollTracks();
            return _tracks.Where(t => t.Type == type).ToList();
        }

        public void SetAudioTrack(int id) => SetString("aid", id.ToString(CultureInfo.InvariantCulture));
        public void SetSubtitleTrack(int id) => SetString("sid", id.ToString(CultureInfo.InvariantCulture));
        public void AddSubtitle(string url) => Command("sub-add", url, "select");
        public void ClearSubtitles() => SetString("sid", "no");

        /// <summary>
        /// Volume on mpv's scale, 0 to 100.
        /// </summary>
        public void SetVolume(double volume) => SetString("volume", volume.ToString(CultureInfo.InvariantCulture));

        public double GetTimePos() => GetDouble("time-pos");
        public double GetDuration() => GetDouble("duration");
        public double GetBufferedAheadSeconds() => GetDouble("demuxer-cache-duration");
        public bool IsBuffering() => GetFlag("paused-for-cache");
        public int GetBufferingPercent() => (int)GetLong("cache-buffering-state");

        public bool IsPaused() => GetFlag("pause");
        public void SetPaused(bool paused) => SetString("pause", paused ? "yes" : "no");

        /// <summary>
        /// Flips the pause state and returns the new one.
        /// </summary>
        public bool TogglePause()
        {
            SetPaused(!IsPaused());
            return IsPaused();
        }

        public void SeekRelative(double seconds) => Command("seek", seconds.ToString(CultureInfo.InvariantCulture), "relative");
        public void SeekAbsolute(double seconds) => Command("seek", seconds.ToString(CultureInfo.InvariantCulture), "absolute");
        public void Stop() => Command("stop");

        public void Dispose()
        {
            if (_handle == IntPtr.Zero) return;
            mpv_terminate_destroy(_handle);
            _handle = IntPtr.Zero;
        }

        private static byte[] Utf8(string s) => Encoding.UTF8.GetBytes(s + "\0");

        private void SetString(string name, string value) => mpv_set_property_string(_handle, Utf8(name), Utf8(value));
        private double GetDouble(string name) => mpv_get_property(_handle, Utf8(name), FormatDouble, out double v) < 0 ? 0 : v;
        private long GetLong(string name) => mpv_get_property(_handle, Utf8(name), FormatInt64, out long v) < 0 ? 0 : v;
        private bool GetFlag(string name) => mpv_get_property(_handle, Utf8(name), FormatFlag, out int v) >= 0 && v != 0;

        private string GetString(string name)
        {
            IntPtr p = mpv_get_property_string(_handle, Utf8(name));
            if (p == IntPtr.Zero) return null;
            int len = 0;
            while (Marshal.ReadByte(p, len) != 0) len++;
            var bytes = new byte[len];
            Marshal.Copy(p, bytes, 0, len);
            mpv_free(p);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Runs an mpv command; the arguments go over as a null-terminated array of UTF-8 strings.
        /// </summary>
        private void Command(params string[] args)
        {
            var ptrs = new IntPtr[args.Length + 1];
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    byte[] b = Utf8(args[i]);
                    ptrs[i] = Marshal.AllocHGlobal(b.Length);
                    Marshal.Copy(b, 0, ptrs[i], b.Length);
                }
                mpv_command(_handle, ptrs);
            }
            finally
            {
                foreach (var p in ptrs) if (p != IntPtr.Zero) Marshal.FreeHGlobal(p);
            }
        }
    }
}
