/*
 * Checks AtomicSaveFile on real files, each test in a fresh folder from
 * GameHostProcess.NewGameFolder. A second Write must leave the old content in a .bak file, and
 * Read must fall back to it, setting recovered, when the reader throws. A throwing serializer must
 * propagate and leave only the previous file. WriteWorld must shift older saves into numbered
 * backups, newest in backup 1.
 */
using System;
using System.IO;
using System.Text;
using SailwindCoop.Sync;
using Xunit;

namespace SailwindCoop.Tests
{
    public class AtomicSaveFileTests
    {
        private static Action<Stream> Text(string text) => s => s.Write(Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// Throws on any text not starting with "ok". The garbage written later fails here and so
        /// drives the fallback to .bak.
        /// </summary>
        private static string ReadText(Stream s) => new StreamReader(s).ReadToEnd() is string t && t.StartsWith("ok")
            ? t
            : throw new InvalidDataException("corrupt");

        [Fact]
        public void ASecondWriteKeepsThePreviousFileAsBakAndReadFallsBackToIt()
        {
            string path = Path.Combine(GameHostProcess.NewGameFolder(), "hosts.txt");
            AtomicSaveFile.Write(path, Text("ok one"));
            AtomicSaveFile.Write(path, Text("ok two"));
            Assert.Equal("ok one", File.ReadAllText(path + ".bak"));

            Assert.Equal("ok two", AtomicSaveFile.Read(path, ReadText, out bool recovered));
            Assert.False(recovered);
            File.WriteAllText(path, "garbage");
            Assert.Equal("ok one", AtomicSaveFile.Read(path, ReadText, out recovered));
            Assert.True(recovered);
        }

        [Fact]
        public void AFailingSerializerLeavesTheFileAndNoStagingBehind()
        {
            string folder = GameHostProcess.NewGameFolder();
            string path = Path.Combine(folder, "hosts.txt");
            AtomicSaveFile.Write(path, Text("ok one"));
            Assert.Throws<InvalidOperationException>(() =>
                AtomicSaveFile.Write(path, s => throw new InvalidOperationException("boom")));
            Assert.Equal("ok one", File.ReadAllText(path));
            // A single file means the failed write left no staging file, and the first write made
            // no .bak.
            Assert.Single(Directory.GetFiles(folder));
        }

        [Fact]
        public void WorldSavesRotateBackupsNewestFirst()
        {
            string folder = GameHostProcess.NewGameFolder();
            string path = Path.Combine(folder, "slot0.save");
            Func<int, string> backup = n => Path.Combine(folder, "world_backup_" + n);
            // After writes 1, 2 and 3, path holds 3, backup 1 holds 2 and backup 2 holds 1.
            for (int i = 1; i <= 3; i++) AtomicSaveFile.WriteWorld(path, backup, Text("ok " + i));
            Assert.Equal("ok 3", File.ReadAllText(path));
            Assert.Equal("ok 2", File.ReadAllText(backup(1)));
            Assert.Equal("ok 1", File.ReadAllText(backup(2)));
        }
    }
}
