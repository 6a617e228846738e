/*
 * Runs MpvPlayer against the real libmpv, headless: the self-test's pause sequence, and a short WAV
 * written by the test and served from 127.0.0.1, which must arrive with the given header, load,
 * report its length and audio track, seek, rest paused at its end and stop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace PelnoNo.Tests
{
    public class MpvPlayerTests
    {
        [Fact]
        public void PauseSequenceOfTheSelfTest()
        {
            // The pause calls run here without any Initialize call.
            using (var player = new MpvPlayer(IntPtr.Zero))
            {
                player.SetPaused(true);
                Assert.True(player.IsPaused());
                // TogglePause returns the new state: toggling from paused gives false.
                Assert.False(player.TogglePause());
                Assert.False(player.IsPaused());
            }
        }

        [Fact]
        public void LoadsServedWavWithHeadersReportsLengthTrackAndSeeks()
        {
            // No sound device here: SDL's dummy output lets playback run (a real device is tried first).
            if (Environment.GetEnvironmentVariable("SDL_AUDIODRIVER") == null) Environment.SetEnvironmentVariable("SDL_AUDIODRIVER", "dummy");
            // At 8000 Hz for 4 s this is 32000 samples, or 64000 data bytes. That is why the
            // duration is expected between 3.9 and 4.1.
            byte[] wav = MakeWav(8000, 4);
            // Binding to port 0 lets the OS pick a free port. The listener is stopped again so
            // HttpListener can take that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            string header = null;
            // Every request gets the whole file. The inner catch keeps the loop serving when the
            // player drops a connection mid-write. http.Close in the finally makes GetContext
            // throw, which ends the thread through the outer catch.
            new Thread(() => {
                try
                {
                    while (true)
                    {
                        var ctx = http.GetContext();
                        // Only the header of the latest request is kept.
                        header = ctx.Request.Headers["X-Token"];
                        ctx.Response.ContentType = "audio/wav";
                        ctx.Response.ContentLength64 = wav.Length;
                        try { ctx.Response.OutputStream.Write(wav, 0, wav.Length); ctx.Response.Close(); } catch { }
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
            try
            {
                using (var player = new MpvPlayer(IntPtr.Zero))
                {
                    player.Initialize();
                    // The header value contains a comma and must arrive as the one string "a, b",
                    // not split apart.
                    player.LoadMedia("http://127.0.0.1:" + port + "/tone.wav", "", new Dictionary<string, string> { { "X-Token", "a, b" } });
                    player.PollTracks();
                    Assert.True(WaitFor(() => player.GetDuration() > 0));
                    Assert.Equal("a, b", header);
                    Assert.InRange(player.GetDuration(), 3.9, 4.1);
                    Assert.Single(player.GetTracks("audio"));
                    Assert.Empty(player.GetTracks("sub"));

                    player.SetPaused(true);
                    // The seek happens while paused, and position must settle within 0.3 s of 3.
                    player.SeekAbsolute(3);
                    Assert.True(WaitFor(() => Math.Abs(player.GetTimePos() - 3) < 0.3));

                    // Played to its end, the file stays loaded: paused, with its length.
                    player.SetPaused(false);
                    Assert.True(WaitFor(() => player.IsPaused()));
                    Assert.InRange(player.GetDuration(), 3.9, 4.1);
                    Assert.InRange(player.GetTimePos(), 3.5, 4.1);
                    // Stop unloads the file, so the duration drops back to 0.
                    player.Stop();
                    Assert.True(WaitFor(() => player.GetDuration() == 0));
                }
            }
            finally { http.Close(); }
        }

        /// <summary>
        /// Polls every 50 ms and gives up with false after about 5 s. The condition is checked at
        /// least once, even if it is already true.
        /// </summary>
        private static bool WaitFor(Func<bool> cond)
        {
            var sw = Stopwatch.StartNew();
            while (!cond())
            {
                if (sw.ElapsedMilliseconds > 5000) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// A mono 16-bit PCM tone of the given length.
        /// </summary>
        private static byte[] MakeWav(int rate, int seconds)
        {
            int samples = rate * seconds;
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                // The RIFF size is the file length minus 8: 36 header bytes after it plus the
                // data, e.g. 36 + 64000.
                w.Write("RIFF".ToCharArray()); w.Write(36 + samples * 2); w.Write("WAVE".ToCharArray());
                // The fmt chunk is 16 bytes, with format 1 (PCM) and one channel.
                w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)1);
                // For mono 16-bit audio the byte rate is rate × 2 (16000 at 8000 Hz) and each
                // block is 2 bytes.
                w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
                w.Write("data".ToCharArray()); w.Write(samples * 2);
                // A 440 Hz sine wave at amplitude 8000 stays well inside the 16-bit range.
                for (int i = 0; i < samples; i++) w.Write((short)(Math.Sin(i * 2 * Math.PI * 440 / rate) * 8000));
            }
            return ms.ToArray();
        }
    }
}
