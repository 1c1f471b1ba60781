/*
 * Command-line tool that edits the tags of one audio file with TagLib and prints the result. Main
 * reads key=value arguments, opens the file and applies each tag setting to the in-memory tag. It
 * then runs optional steps in a fixed order: rename by detected content type, M4A-to-MP3
 * conversion, fingerprint lookup through FingerPrint, and rename from the tags. Each of these
 * steps may replace both the path in file and the TagLib object in mFile. Errors are gathered in
 * one string; only when it stays empty is the file saved and the PT- summary lines written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using TagLib;
using Tagger.Properties;

namespace Tagger
{
    class Program
    {
        [DllImport("FingerPrint.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetSongInfo(string sFileName, StringBuilder sTitle, StringBuilder sArtist, StringBuilder sPUID, StringBuilder sErr);

        /// <summary>
        /// Exit code is 1 when collected errors block the final save and 3 when an exception
        /// escapes; the early returns for bad arguments or an unopenable file end Main normally.
        /// </summary>
        static void Main(string[] args)
        {
            string error = "";
            // Holds every argument other than verbose, file and filedetect, in command-line order,
            // so a key given twice is applied twice and the later value wins.
            List<KeyValuePair<string, string>> listProps = new List<KeyValuePair<string, string>>();
            string file = null;
            bool bVerbose = false;
            TagLib.File mFile = null;
            bool fp = false;
            bool updateByTags = false;
            bool convertM4A = false, fileDetectByType = false;

            // ID3v2.4 keeps a '/' inside a value such as "AC/DC"; TagLib reads it as a separator
            // in ID3v2.3, its default.
            TagLib.Id3v2.Tag.DefaultVersion = 4;
            // Forcing the version makes TagLib write ID3v2.4 even to files whose tag was read as
            // an older version.
            TagLib.Id3v2.Tag.ForceDefaultVersion = true;
            try
            {
                // With no arguments the help text is printed, and then the missing-file check
                // below also reports an error.
                if (args.Length == 0)
                    Console.WriteLine(Resources.Help);
                foreach (string arg in args)
                {
                    string key = "";
                    string val = "";
                    // Splitting at the first '=' only keeps any further '=' in the value.
                    string[] split = arg.Split(new char[] { '=' }, 2);
                    key = split[0];
                    // An argument with no '=' gets an empty value; flags such as verbose or
                    // fingerprint need nothing more.
                    if (split.Length == 2)
                    {
                        val = split[1];
                    }
                    // Only these three keys are matched case-insensitively; every other key goes
                    // to listProps as typed and is later matched against lowercase names only, so
                    // "Album=x" counts as an unknown command.
                    switch (key.ToLower())
                    {
                        case "verbose":
                            bVerbose = true;
                            continue;
                        case "file":
                            file = val;
                            continue;
                        case "filedetect":
                            fileDetectByType = true;
                            continue;
                    }
                    listProps.Add(new KeyValuePair<string, string>(key, val));
                }

                if (file == null)
                {
                    error += "Must pass file name.\n";
                }
                // filedetect alone is enough work, since it may rename the file even with no tag
                // changes.
                if (listProps.Count == 0 && !fileDetectByType)
                {
                    error += "Nothing to do.\n";
                }

                if (error != "")
                {
                    Console.WriteLine("ERR: " + error);
                    return;
                }
                // A missing file leaves mFile null, so the message printed below holds both the
                // not-found and the opening text.
                if (System.IO.File.Exists(file) == false)
                {
                    error += "File not found: " + file + "\n";
                }
                else
                {
                    // Any failure to open leaves mFile null; only an unsupported format with
                    // filedetect set gets a second try through content detection.
                    try
                    {
                        mFile = TagLib.File.Create(file, TagLib.ReadStyle.Average);
                    }
                    catch (TagLib.UnsupportedFormatException ex)
                    {
                        if (fileDetectByType)
                        {
                            string tempFile;
                            // mFile is still null here, so FileDetect saves nothing and only
                            // renames and reopens; clearing the flag keeps the later detect step
                            // from running again.
                            if (FileDetect(file, ref mFile, out tempFile))
                            {
                                file = tempFile;
                                fileDetectByType = false;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }
                // Also reached when filedetect was given but content detection found no other
                // type.
                if (mFile == null)
                {
                    error += "Error opening " + file + ".";
                    Console.WriteLine("ERR: " + error);
                    return;
                }

                string[] stringSplit = null;

                uint ui;
                // Each setting changes only the in-memory tag; nothing reaches the disk until a
                // later Save.
                foreach (KeyValuePair<string, string> kvPair in listProps)
                {
                    if (bVerbose)
                    {
                        if (kvPair.Value != null && kvPair.Value.Length > 0)
                            Console.WriteLine("Setting tag " + kvPair.Key + " to " + kvPair.Value);
                        else
                            Console.WriteLine(kvPair.Key + " ON");
                    }
                    // Case-sensitive match on the key as typed. A key with no case here falls
                    // through to the unknown-command line, which blocks the final save but lets
                    // the loop and the later steps run.
                    switch (kvPair.Key)
                    {
                        case "encodingtool":
                            continue;//Ignore Encodingtool; it's not supported in Taglib, but it is output from other software.
                        case "album":
                            mFile.Tag.Album = kvPair.Value;
                            continue;
                        case "comment":
                            mFile.Tag.Comment = kvPair.Value;
                            continue;
                        case "year":
                            // A value that does not parse as an unsigned integer, such as "3/12"
                            // or an empty value, is skipped without any error.
                            if (uint.TryParse(kvPair.Value, out ui))
                                mFile.Tag.Year = ui;
                            continue;
                        case "track":
                            if (uint.TryParse(kvPair.Value, out ui))
                                mFile.Tag.Track = ui;
                            continue;
                        case "trackcount":
                            if (uint.TryParse(kvPair.Value, out ui))
                                mFile.Tag.TrackCount = ui;
                            continue;
                        case "disc":
                            if (uint.TryParse(kvPair.Value, out ui))
                                mFile.Tag.Disc = ui;
                            continue;
                        case "disccount":
                            if (uint.TryParse(kvPair.Value, out ui))
                                mFile.Tag.DiscCount = ui;
                            continue;
                        case "lyrics":
                            mFile.Tag.Lyrics = kvPair.Value;
                            continue;
                        case "grouping":
                            mFile.Tag.Grouping = kvPair.Value;
                            continue;
                        case "beatsperminute":
                            if (uint.TryParse(kvPair.Value, out ui))
                                mFile.Tag.BeatsPerMinute = ui;
                            continue;
                        case "conductor":
                            mFile.Tag.Conductor = kvPair.Value;
                            continue;
                        case "copyright":
                            mFile.Tag.Copyright = kvPair.Value;
                            continue;
                        case "musicbrainzartistid":
                            mFile.Tag.MusicBrainzArtistId = kvPair.Value;
                            continue;
                        case "musicbrainzreleaseid":
                            mFile.Tag.MusicBrainzReleaseId = kvPair.Value;
                            continue;
                        case "musicbrainzreleaseartistid":
                            mFile.Tag.MusicBrainzReleaseArtistId = kvPair.Value;
                            continue;
                        case "musicbrainztrackid":
                            mFile.Tag.MusicBrainzTrackId = kvPair.Value;
                            continue;
                        case "musicbrainzdiscid":
                            mFile.Tag.MusicBrainzDiscId = kvPair.Value;
                            continue;
                        case "musicipid":
                            mFile.Tag.MusicIpId = kvPair.Value;
                            continue;
                        case "amazonid":
                            mFile.Tag.AmazonId = kvPair.Value;
                            continue;
                        case "musicbrainzreleasestatus":
                            mFile.Tag.MusicBrainzReleaseStatus = kvPair.Value;
                            continue;
                        case "musicbrainzreleasetype":
                            mFile.Tag.MusicBrainzReleaseType = kvPair.Value;
                            continue;
                        case "musicbrainzreleasecountry":
                            mFile.Tag.MusicBrainzReleaseCountry = kvPair.Value;
                            continue;
                        // Each entry is path~type or path~filetype~type; the type, always the last
                        // field, must match a GetPictureType case exactly or the picture keeps
                        // TagLib's default type. Every listed image replaces all existing pictures
                        // on the file.
                        case "pictures": //file1~filetype~type,file2~filetype~type,file3~filetype~type
                            stringSplit = kvPair.Value.Split(',');
                            // The array is sized to the number of comma-separated entries, so an
                            // empty value still yields one entry and one attempted read.
                            Picture[] picArt = new Picture[stringSplit.Length];
                            int iArtCount = 0;
                            foreach (string file2 in stringSplit)
                            {
                                // Example: "a.png~BackCover" splits into two fields and takes type
                                // BackCover; "a.png~png~FrontCover" takes FrontCover from the last
                                // field; "a.png" alone keeps the default type. The first field is
                                // read as a whole file, so a bad path throws and ends Main with
                                // code 3.
                                string[] myFile = file2.Split('~');
                                byte[] byArt = System.IO.File.ReadAllBytes(myFile[0]);
                                picArt[iArtCount] = new TagLib.Picture(new ByteVector(byArt));
                                if (myFile.Length > 1)
                                {
                                    TagLib.PictureType ePic = TagLib.PictureType.Artist;
                                    if (GetPictureType(myFile[myFile.Length - 1], ref ePic))
                                    {
                                        picArt[iArtCount].Type = ePic;
                                    }
                                }
                                iArtCount++;
                            }
                            mFile.Tag.Pictures = picArt;
                            continue;

                        case "performers":
                            // No trimming is done: "A, B" gives the entries "A" and " B".
                            stringSplit = kvPair.Value.Split(',');
                            mFile.Tag.Performers = stringSplit;
                            continue;
                        case "albumartists":
                            stringSplit = kvPair.Value.Split(',');
                            mFile.Tag.AlbumArtists = stringSplit;
                            continue;
                        case "artists":
                            stringSplit = kvPair.Value.Split(',');
                            mFile.Tag.Artists = stringSplit;
                            continue;
                        case "title":
                            mFile.Tag.Title = kvPair.Value;
                            continue;
                        case "composers":
                            stringSplit = kvPair.Value.Split(',');
                            mFile.Tag.Composers = stringSplit;
                            continue;
                        case "genres":
                            stringSplit = kvPair.Value.Split(',');
                            mFile.Tag.Genres = stringSplit;
                            continue;
                        // These three flags only record the request; their work runs after the
                        // loop so it sees every tag change first.
                        case "tagdetect":
                            updateByTags = true;
                            continue;
                        case "convertm4a":
                            convertM4A = true;
                            continue;
                        case "fingerprint":
                            fp = true;
                            continue;
                    }
                    // The loop carries on after an unknown key, so all unknown keys are reported
                    // together in one message.
                    error += "Unknown command: " + kvPair.Key;
                }
                if (bVerbose)
                    Console.WriteLine("PowerTagger.  V1.0 - 2009");
                // Reached only when the first open succeeded, since a successful detect during
                // opening clears the flag; FileDetect then saves the tag changes made so far
                // before renaming the file by its content.
                if (fileDetectByType)
                {
                    string tempFile;
                    if (FileDetect(file, ref mFile, out tempFile))
                    {
                        file = tempFile;
                        Console.WriteLine("Detected filetype");
                    }
                }

                // Only a file with the .m4a extension is converted.
                if (convertM4A && file.ToUpper().EndsWith(".M4A"))
                {
                    string tempFile = "";
                    // Saving first writes the pending tags to the M4A; myTag keeps the old
                    // object's tag in memory so it can be copied onto the new MP3 file.
                    mFile.Save();
                    Tag myTag = mFile.Tag;
                    //Load contents into tags
                    if (TaggerUtil.ConverM4A(file, out tempFile))
                    {
                        // The path now points at the MP3; the M4A itself is left on disk.
                        file = tempFile;
                        mFile = TagLib.File.Create(file, TagLib.ReadStyle.Average);
                        //Re-Save contents into new tags
                        myTag.CopyTo(mFile.Tag, true);
                        mFile.Tag.Pictures = myTag.Pictures;
                        Console.WriteLine("Convert M4A");
                    }
                }

                // Finger Print
                if (fp)
                {
                    string sTitle = "";
                    string sArtist = "";
                    string sAlbum = "";
                    string sPUID = "";
                    string sASIN = "";
                    string sMMID = "";
                    string sGenre = "";
                    // Fingerprinting runs on the current path, so after conversion it reads the
                    // MP3. Only non-empty results overwrite tags, and genre and artist become
                    // single-entry lists that replace any list set by the arguments.
                    if (FingerPrint.GetSongInfo(file, ref sTitle, ref sArtist, ref sAlbum, ref sPUID, ref sASIN, ref sMMID, ref sGenre))
                    {
                        Console.WriteLine("ID'd by fingerprint");
                        if (sAlbum.Length > 0)
                            mFile.Tag.Album = sAlbum;
                        if (sTitle.Length > 0)
                            mFile.Tag.Title = sTitle;
                        if (sGenre.Length > 0)
                        {
                            string[] myGenre = { sGenre };
                            mFile.Tag.Genres = myGenre;
                        }
                        if (sArtist.Length > 0)
                        {
                            string[] myArtist = { sArtist };
                            mFile.Tag.Artists = myArtist;
                        }
                        if (sASIN.Length > 0)
                            mFile.Tag.AmazonId = sASIN;
                        if (sMMID.Length > 0)
                            mFile.Tag.MusicBrainzTrackId = sMMID;

                    }
                }

                // Runs after the fingerprint step, and the save below makes any tags that step
                // filled in part of the new name.
                if (updateByTags)
                {
                    //Make sure all changes are flushed to the file before attempting to rename off the file content.
                    mFile.Save();
                    mFile = TagLib.File.Create(file, TagLib.ReadStyle.Average); // see FileDetect
                    string sBandname;
                    string sSongName;
                    string tempFile;
                    bool hadTags;
                    if (TaggerUtil.RenameByInteralTag(file, out sBandname, out sSongName, out tempFile, out hadTags))
                    {
                        // RenameByInteralTag returns the same path when the file already has its
                        // target name, so the object is only reopened when the file moved; when
                        // renaming fails, mFile stays the reopened object for the old path.
                        if (tempFile != file)
                        {
                            file = tempFile;
                            mFile = TagLib.File.Create(file, TagLib.ReadStyle.Average);
                        }
                        Console.WriteLine("Renamed by internal tags");
                    }
                }


                // This Save writes the changes still pending on mFile, which after the steps above
                // may be a freshly reopened object at a new path.
                if (error == "")
                {
                    mFile.Save();
                    if (bVerbose)
                    {
                        Console.WriteLine("Updated tags for file " + file);
                    }
                    // The PT- lines give the final path and the first title, artist, album and
                    // genre in a fixed prefix form, one value per line.
                    Console.WriteLine("PT-FinalFile: " + file);
                    if (mFile.Tag.Title != null)
                        Console.WriteLine("PT-Song: " + mFile.Tag.Title);
                    if (mFile.Tag.Artists != null && mFile.Tag.Artists.Length > 0)
                    {
                        Console.WriteLine("PT-Artist: " + mFile.Tag.Artists[0]);
                    }
                    if (mFile.Tag.Album != null)
                        Console.WriteLine("PT-Album: " + mFile.Tag.Album);
                    if (mFile.Tag.Genres != null && mFile.Tag.Genres.Length > 0)
                        Console.WriteLine("PT-Genre: " + mFile.Tag.Genres[0]);
                }
                else
                {
                    // Reached when any unknown key was given; the earlier steps may already have
                    // saved the file, but this last Save is skipped.
                    Console.WriteLine("ERR: " + error);
                    Environment.Exit(1);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERR: " + ex.Message);
                Environment.Exit(3);
            }
        }


        /// <summary>
        /// Matches sType exactly and case-sensitively against the PictureType names; for any other
        /// text it returns false and leaves type as the caller set it.
        /// </summary>
        private static bool GetPictureType(string sType, ref TagLib.PictureType type)
        {
            bool bFound = true;
            switch (sType)
            {
                case "Other":
                    type = TagLib.PictureType.Other;
                    break;
                case "FileIcon":
                    type = TagLib.PictureType.FileIcon;
                    break;
                case "OtherFileIcon":
                    type = TagLib.PictureType.OtherFileIcon;
                    break;
                case "FrontCover":
                    type = TagLib.PictureType.FrontCover;
                    break;
                case "BackCover":
                    type = TagLib.PictureType.BackCover;
                    break;
                case "LeafletPage":
                    type = TagLib.PictureType.LeafletPage;
                    break;
                case "Media":
                    type = TagLib.PictureType.Media;
                    break;
                case "LeadArtist":
                    type = TagLib.PictureType.LeadArtist;
                    break;
                case "Artist":
                    type = TagLib.PictureType.Artist;
                    break;
                case "Conductor":
                    type = TagLib.PictureType.Conductor;
                    break;
                case "Band":
                    type = TagLib.PictureType.Band;
                    break;
                case "Composer":
                    type = TagLib.PictureType.Composer;
                    break;
                case "Lyricist":
                    type = TagLib.PictureType.Lyricist;
                    break;
                case "RecordingLocation":
                    type = TagLib.PictureType.RecordingLocation;
                    break;
                case "DuringRecording":
                    type = TagLib.PictureType.DuringRecording;
                    break;
                case "DuringPerformance":
                    type = TagLib.PictureType.DuringPerformance;
                    break;
                case "MovieScreenCapture":
                    type = TagLib.PictureType.MovieScreenCapture;
                    break;
                case "ColoredFish":
                    type = TagLib.PictureType.ColoredFish;
                    break;
                case "Illustration":
                    type = TagLib.PictureType.Illustration;
                    break;
                case "BandLogo":
                    type = TagLib.PictureType.BandLogo;
                    break;
                case "PublisherLogo":
                    type = TagLib.PictureType.PublisherLogo;
                    break;
                default:
                    bFound = false;
                    break;
            }
            return bFound;
        }


        /// <summary>
        /// Renames sFile to the extension of the type its content matches and returns true only
        /// when the path changed, with file reopened at the new path and sNewFileName holding it.
        /// On false, file is the reopened object for the old path, or still null if it came in
        /// null, and the caller ignores sNewFileName.
        /// </summary>
        private static bool FileDetect(string sFile, ref TagLib.File file, out string sNewFileName)
        {
            bool bRetVal = false;
            if (file != null)
            {
                file.Save();
                // TagLib's MP4 writer corrupts a file saved twice through one object, and the
                // caller saves again.
                file = TagLib.File.Create(sFile, TagLib.ReadStyle.Average);
            }
            string sMime;
            if (TaggerUtil.RenameByFileType(sFile, out sMime, out sNewFileName))
            {
                if (sNewFileName != sFile)
                {
                    // Reassigning sFile only changes the local copy; the caller learns the path
                    // from sNewFileName.
                    sFile = sNewFileName;
                    file = TagLib.File.Create(sFile, TagLib.ReadStyle.Average);
                    bRetVal = true;
                }
            }
            return bRetVal;
        }
    }
}
