/*
 * StateStore in a temporary working directory: the state survives Save and Load, the first run
 * gets a device id that stays, and a broken file gives a fresh state. Tests that use the current
 * directory share the "CurrentDirectory" collection so they never run at the same time.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace PelnoNo.Tests
{
    [Collection("CurrentDirectory")]
    public class StateStoreTests
    {
        [Fact]
        public void KeepsStateAcrossSaveAndLoad_NewIdOnFirstRun_BrokenFileGivesFreshState()
        {
            string old = Environment.CurrentDirectory, dir = Path.Combine(Path.GetTempPath(), "pelno_state_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // Load and Save take no path, so switching the process's current directory makes
                // them read and write the state file inside the fresh temp folder.
                Environment.CurrentDirectory = dir;
                var s = StateStore.Load();
                Assert.False(string.IsNullOrEmpty(s.DeviceId));
                // A second Load returns the same id before any Save, so the first Load must
                // already have written the new id to disk.
                Assert.Equal(s.DeviceId, StateStore.Load().DeviceId);
                s.SearchHistory.AddRange(new[] { "matrix", "dune" });
                s.WatchHistory.Add(new WatchHistoryEntry { SubjectId = "1", DetailPath = "p", Title = "T", SeasonNum = 2, EpisodeNum = 3, IsSeries = true, DubName = "Hindi" });
                // 5000000000 is above the int limit of 2147483647, so this checks that TotalBytes
                // keeps its full value through Save and Load.
                s.Downloads.Add(new DownloadEntry { Id = "d1", Title = "T", FilePath = Path.Combine(dir, "T.mp4"), TotalBytes = 5000000000, Progress = 100, Status = "completed" });
                StateStore.Save(s);

                var r = StateStore.Load();
                Assert.Equal(s.DeviceId, r.DeviceId);
                Assert.Equal(new[] { "matrix", "dune" }, r.SearchHistory);
                var w = r.WatchHistory.Single();
                // Joining the fields checks all seven in one assertion; the bool prints as "True".
                Assert.Equal("1|p|T|2|3|True|Hindi", string.Join("|", w.SubjectId, w.DetailPath, w.Title, w.SeasonNum, w.EpisodeNum, w.IsSeries, w.DubName));
                var d = r.Downloads.Single();
                Assert.Equal(string.Join("|", "d1", Path.Combine(dir, "T.mp4"), 5000000000, 100, "completed"),
                    string.Join("|", d.Id, d.FilePath, d.TotalBytes, d.Progress, d.Status));

                // Single also checks that Save left exactly one JSON file in the folder.
                // Overwriting it with text that is not valid JSON makes Load fail to parse.
                File.WriteAllText(Directory.GetFiles(dir, "*.json").Single(), "{ broken");
                var f = StateStore.Load();
                // A new id shows that nothing from the broken file is reused.
                Assert.NotEqual(s.DeviceId, f.DeviceId);
                Assert.False(string.IsNullOrEmpty(f.DeviceId));
                Assert.Empty(f.SearchHistory);
                Assert.Empty(f.WatchHistory);
                Assert.Empty(f.Downloads);
            }
            finally
            {
                // The old directory is restored before the delete, so the process is not left
                // pointing at a removed folder.
                Environment.CurrentDirectory = old;
                Directory.Delete(dir, true);
            }
        }
    }
}
