/*
 * Runs the built Tagger.dll through dotnet with the given arguments, captures its standard output
 * and exit code, and checks the exact messages and the tags read back with TagLib afterwards. Each
 * test first copies a file from tests/data into its own new temporary directory, so the program
 * only ever edits or renames that copy. Run puts the stubs directory first on PATH for the child
 * process. The one in-process call is TaggerUtil.AddArt in the art test.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tagger.Tests
{
    /// <summary>
    /// Runs the built program as a separate process, the way a user does (Main calls
    /// Environment.Exit), on copies of the audio files under tests/data.
    /// </summary>
    public class ProgramTests
    {
        static readonly string Data = Path.Combine(AppContext.BaseDirectory, "data");
        /// <summary>
        /// Climbs five directories up from the test output folder; if the build output gets deeper
        /// or shallower, this no longer reaches stubs.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));

        static string Copy(string name, string newName = null)
        {
            // A fresh directory per copy means renames such as song.dat to song.mp3, or x.mp3 to
            // "ACDC - TNT.mp3", cannot collide with other tests.
            string dir = Directory.CreateTempSubdirectory("tagger").FullName;
            string path = Path.Combine(dir, newName ?? name);
            File.Copy(Path.Combine(Data, name), path);
            return path;
        }

        static (int exit, string output) Run(params string[] args)
        {
            // Only standard output is redirected; standard error goes to the runner's console and
            // is never asserted.
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Tagger.dll"));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            // Any program Tagger starts by name is looked up in stubs before the usual PATH.
            info.Environment["PATH"] = Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using (Process p = Process.Start(info))
            {
                // Reading to the end before WaitForExit keeps a full output pipe from blocking the
                // child while the test waits on it.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, output);
            }
        }

        [Fact]
        public void NoArgumentsPrintsHelp()
        {
            var (exit, output) = Run();
            Assert.Equal(0, exit);
            Assert.Contains("Tagger file=PATH key=value", output);
        }

        [Fact]
        public void SetsTagsAndPrintsResult()
        {
            string mp3 = Copy("song.mp3");
            // comment=a=b expects the whole "a=b" as the value, so only the first '=' may split
            // key from value.
            var (exit, output) = Run("file=" + mp3, "verbose", "title=T", "album=A", "year=2001", "track=3",
                "performers=P1,P2", "genres=Rock", "comment=a=b", "encodingtool=x");
            Assert.Equal(0, exit);
            Assert.Contains("Setting tag title to T", output);
            Assert.Contains("Updated tags for file " + mp3, output);
            Assert.Contains("PT-FinalFile: " + mp3 + "\n", output);
            // Only the first performer appears on the PT-Artist line, even though both are written
            // to the tag.
            Assert.Contains("PT-Song: T\nPT-Artist: P1\nPT-Album: A\nPT-Genre: Rock\n", output);
            TagLib.Tag tag = TagLib.File.Create(mp3).Tag;
            Assert.Equal(("T", "A", 2001u, 3u, "a=b"), (tag.Title, tag.Album, tag.Year, tag.Track, tag.Comment));
            Assert.Equal(new[] { "P1", "P2" }, tag.Performers);
            Assert.Equal(new[] { "Rock" }, tag.Genres);
        }

        [Fact]
        public void ArgumentAndFileErrorsPrintErr()
        {
            string mp3 = Copy("song.mp3");
            string text = Path.ChangeExtension(mp3, ".txt");
            File.WriteAllText(text, "not audio");
            byte[] before = File.ReadAllBytes(mp3);

            // These argument and file errors still exit with 0, and each assertion compares the
            // complete output.
            Assert.Equal((0, "ERR: Must pass file name.\n\n"), Run("title=T"));
            Assert.Equal((0, "ERR: Nothing to do.\n\n"), Run("file=" + mp3, "verbose"));
            Assert.Equal((0, "ERR: File not found: " + mp3 + "x\nError opening " + mp3 + "x.\n"), Run("file=" + mp3 + "x", "title=T"));
            // A file that exists but is not audio gives only the opening error, without a
            // not-found line.
            Assert.Equal((0, "ERR: Error opening " + text + ".\n"), Run("file=" + text, "title=T"));

            // Album with a capital A is unknown, so keys are case-sensitive; the file must stay
            // byte-for-byte unchanged even though title=T came first.
            var (exit, output) = Run("file=" + mp3, "title=T", "Album=A");
            Assert.Equal(1, exit);
            Assert.Contains("ERR: Unknown command: Album", output);
            Assert.Equal(before, File.ReadAllBytes(mp3));

            // A missing picture file gives exit code 3, again with nothing written.
            Assert.Equal(3, Run("file=" + mp3, "pictures=" + mp3 + "x").exit);
            Assert.Equal(before, File.ReadAllBytes(mp3));
        }

        [Fact]
        public void PicturesTakeTheTypeFromTheLastField()
        {
            string mp3 = Copy("song.mp3");
            // Entries are comma-separated with '~' between fields; the last field names the
            // PictureType whether or not a MIME type sits between.
            Assert.Equal(0, Run("file=" + mp3, "pictures=" + Data + "/back.png~image/png~BackCover," + Data + "/front.png~FrontCover").exit);
            TagLib.IPicture[] pictures = TagLib.File.Create(mp3).Tag.Pictures;
            Assert.Equal(new[] { TagLib.PictureType.BackCover, TagLib.PictureType.FrontCover }, Array.ConvertAll(pictures, p => p.Type));
            Assert.Equal(File.ReadAllBytes(Path.Combine(Data, "front.png")), pictures[1].Data.Data);
        }

        [Fact]
        public void FileDetectFixesTheExtensionFromTheContent()
        {
            foreach (string name in new[] { "song.mp3", "song.m4a" })
            {
                string dat = Copy(name, "song.dat");
                Assert.Contains("PT-FinalFile: " + Path.ChangeExtension(dat, Path.GetExtension(name)), Run("file=" + dat, "filedetect").output);
                Assert.False(File.Exists(dat));
            }
            string m4a = Copy("song.m4a");
            Assert.Contains("PT-FinalFile: " + m4a + "\n", Run("file=" + m4a, "filedetect").output);
            Assert.False(TagLib.File.Create(m4a).PossiblyCorrupt);
        }

        [Fact]
        public void TagDetectRenamesToPerformerAndTitle()
        {
            string mp3 = Copy("song.mp3", "x.mp3");
            // Worked example: "AC/DC" loses its slash and "T.N.T." its periods, giving "ACDC -
            // TNT.mp3".
            string renamed = Path.Combine(Path.GetDirectoryName(mp3), "ACDC - TNT.mp3");
            var (exit, output) = Run("file=" + mp3, "performers=AC/DC", "title=T.N.T.", "tagdetect");
            Assert.Equal(0, exit);
            Assert.Contains("Renamed by internal tags\nPT-FinalFile: " + renamed + "\n", output);
            Assert.False(File.Exists(mp3));
        }

        [Fact]
        public void ConvertM4AGivesAnMp3WithTheTags()
        {
            string m4a = Copy("song.m4a");
            string mp3 = Path.ChangeExtension(m4a, ".mp3");
            var (exit, output) = Run("file=" + m4a, "convertm4a", "title=T", "performers=P");
            Assert.Equal(0, exit);
            Assert.Contains("Convert M4A", output);
            TagLib.Tag tag = TagLib.File.Create(mp3).Tag;
            Assert.Equal(("T", "P"), (tag.Title, tag.FirstPerformer));
        }

        [Fact]
        public void AddArtOnlyAddsToAFileWithNone()
        {
            string mp3 = Copy("song.mp3");
            string front = Path.Combine(Data, "front.png");
            // The test holds front.png open with FileShare.Read, so this passes only if AddArt
            // opens it asking for read access alone.
            using (File.Open(front, FileMode.Open, FileAccess.Read, FileShare.Read))
                Assert.True(TaggerUtil.AddArt(mp3, front));
            // The file already has a picture now, so the byte overload returns false and the
            // single picture checked below is still the front one.
            Assert.False(TaggerUtil.AddArt(mp3, File.ReadAllBytes(Path.Combine(Data, "back.png"))));
            TagLib.IPicture[] pictures = TagLib.File.Create(mp3).Tag.Pictures;
            Assert.Equal(File.ReadAllBytes(front), Assert.Single(pictures).Data.Data);
        }

        [Fact]
        public void FingerprintIdentifiesAListedSong()
        {
            string mp3 = Copy("song.mp3");
            // Different tags are written first so the assertions below show the fingerprint result
            // replacing them.
            Run("file=" + mp3, "title=Other", "album=B", "genres=Jazz");
            var (exit, output) = Run("file=" + mp3, "fingerprint");
            Assert.Equal(0, exit);
            Assert.Contains("ID'd by fingerprint\nPT-FinalFile: " + mp3 + "\nPT-Song: Sine of the Times\nPT-Artist: The Test Tones\n" +
                "PT-Album: Test Pattern\nPT-Genre: Electronic\n", output);
            TagLib.Tag tag = TagLib.File.Create(mp3).Tag;
            // These values must match the tracks.txt line whose PUID this song's audio produces.
            Assert.Equal(("Sine of the Times", "The Test Tones", "Test Pattern", "Electronic", "B000TEST01", "c2e5a8f1-3b6d-4e9a-8c7f-0d1e2f3a4b5c"),
                (tag.Title, tag.FirstPerformer, tag.Album, tag.FirstGenre, tag.AmazonId, tag.MusicBrainzTrackId));
        }

        [Fact]
        public void FingerprintLeavesAnUnlistedSongAsItWas()
        {
            string mp3 = Copy("song.mp3");
            byte[] audio = File.ReadAllBytes(mp3);
            // Flipping one bit of the last byte changes the content; the test relies on this
            // leaving the lookup with no listed track.
            audio[audio.Length - 1] ^= 1;
            File.WriteAllBytes(mp3, audio);
            Run("file=" + mp3, "title=Keep");
            byte[] before = File.ReadAllBytes(mp3);
            var (exit, output) = Run("file=" + mp3, "fingerprint");
            Assert.Equal(0, exit);
            Assert.DoesNotContain("ID'd", output);
            // Identical bytes show that an unmatched lookup writes nothing at all.
            Assert.Equal(before, File.ReadAllBytes(mp3));
        }
    }
}
