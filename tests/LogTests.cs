/*
 * Fills Config.LogPath with the live log, one rolled log dated today and one dated in the past,
 * then checks which of them ZipLog packs.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ValleTo.helper;
using Xunit;

namespace ValleTo.Tests
{
    public class LogTests : LocalFolderTest
    {
        [Fact]
        public void ZipLogPacksTheLogAndTodaysRolledLogsOnly()
        {
            // Rolled logs carry the local date as a yyyy-MM-dd suffix, so this name always matches
            // today's.
            string today = "log-file.txt." + DateTime.Now.ToString("yyyy-MM-dd");
            Directory.CreateDirectory(Config.LogPath);
            File.WriteAllText(Path.Combine(Config.LogPath, "log-file.txt"), "now");
            File.WriteAllText(Path.Combine(Config.LogPath, today), "today");
            File.WriteAllText(Path.Combine(Config.LogPath, "log-file.txt.2020-01-01"), "old");
            string zip = Path.Combine(DataHome, "log.zip");

            Log.ZipLog(zip);

            using ZipArchive archive = ZipFile.OpenRead(zip);
            // Names are sorted so the check does not depend on the archive's entry order; the 2020
            // log must be absent.
            Assert.Equal(new[] { "log-file.txt", today }, archive.Entries.Select(e => e.Name).OrderBy(n => n));
            using StreamReader reader = new StreamReader(archive.GetEntry(today).Open());
            Assert.Equal("today", reader.ReadToEnd());
        }
    }
}
