/*
 * File helpers behind the tagger. They detect an audio file's real type from its content and
 * rename it to match, rename from performer and title tags, embed a single cover image, and
 * convert M4A to MP3 through external faad.exe and lame.exe processes. Renames are done as a copy
 * with overwrite followed by deleting the old path. Most methods report failure by returning false
 * and swallow exceptions; DetectType and two of the AddArt overloads let some exceptions through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using TagLib;
using System.Diagnostics;

namespace Tagger
{
    public class TaggerUtil
    {
        /// <summary>
        /// Candidate TagLib MIME types in the order DetectType tries them, each paired with the
        /// extension given to a file that matches.
        /// </summary>
        static List<MimeTypes> listMimeTypes;

        class MimeTypes
        {
            string mimetype, extension;

            public string MimeType
            {
                get { return mimetype; }
                set { mimetype = value; }
            }
            public string Extension
            {
                get { return extension; }
                set { extension = value; }
            }

        }

        static TaggerUtil()
        {
            listMimeTypes = new List<MimeTypes>()  
            {
                new MimeTypes() { MimeType = "taglib/m4a", Extension = ".m4a"},
                new MimeTypes() { MimeType = "taglib/wma", Extension = ".wma"},
                new MimeTypes() { MimeType = "taglib/wma", Extension = ".wma"},
                new MimeTypes() { MimeType = "taglib/ogg", Extension = ".ogg"},
                // Last: TagLib's MPEG reader also opens other types' content.
                new MimeTypes() { MimeType = "taglib/mp3", Extension = ".mp3"}
            };
        }

        /// <summary>
        /// Returns true only when a type was detected and its extension differs from the current
        /// name, after moving the file there; sNewFileName is then the new path. Example:
        /// "track.bin" whose content first matches taglib/mp3 moves to "track.mp3".
        /// </summary>
        public static bool RenameByFileType(string sFileName, out string sMimeType, out string sNewFileName )
        {
            bool bSuccess = false;
            sMimeType = "";
            sNewFileName = "";
            try
            {
                TagLib.File file = DetectType(sFileName, out sNewFileName, ref sMimeType);
                if (file != null)
                {
                    if (sFileName != sNewFileName)
                    {
                        // Copy with overwrite replaces any file already at the target name before
                        // the old one is deleted.
                        System.IO.File.Copy(sFileName, sNewFileName, true);
                        System.IO.File.Delete(sFileName);
                        bSuccess = true;
                    }
                }
            }
            catch (Exception ex)
            {
                bSuccess = false;
            }
            return bSuccess;
        }


        /// <summary>
        /// Renames to "performer - title" plus the old extension in the same folder. Both tags must
        /// be non-empty or nothing is renamed; bHadTags tells whether they were.
        /// </summary>
        public static bool RenameByInteralTag(string sFileName, out string sBandName, out string sSongName, out string sNewFileName, out bool bHadTags)
        {
            bool bSuccess = false;
            sBandName = "";
            sSongName = "";
            sNewFileName = "";
            bHadTags = false;
            try
            {
                TagLib.File file = TagLib.File.Create(sFileName, TagLib.ReadStyle.Average);
                if (file != null)
                {
                    sBandName = file.Tag.FirstPerformer;
                    if (sBandName != null && sBandName != "")
                    {
                        sBandName = file.Tag.FirstPerformer;
                    }
                    sSongName = file.Tag.Title;
                    if (sBandName != null && sSongName != null && sBandName != "" && sSongName != "")
                    {
                        bHadTags = true;
                        sNewFileName = "";
                        // Backslash is looked for first; a forward slash is used only when the
                        // path has no backslash. Everything up to and including the separator is
                        // kept as the folder.
                        int pos = sFileName.LastIndexOf("\\");
                        if (pos == -1)
                            pos = sFileName.LastIndexOf("/");
                        if (pos != -1)
                        {
                            sNewFileName = sFileName.Substring(0, pos + 1);
                        }
                        // Example: performer "AC/DC" and title "T.N.T." give "ACDC - TNT"; with
                        // "C:\music\x.mp3" the new path is "C:\music\ACDC - TNT.mp3". Stripping
                        // removes dots, so the extension is added afterwards.
                        sNewFileName += Util.strip_invalid_chars(sBandName + " - " + sSongName);
                        // The extension is taken from the last '.' in the original path, dot
                        // included.
                        pos = sFileName.LastIndexOf(".");
                        if (pos > -1)
                        {
                            sNewFileName += sFileName.Substring(pos, sFileName.Length - pos);
                        }
                        // Copy with overwrite then delete acts as a move that replaces any
                        // existing file of that name; a file already so named stays as it is.
                        if (sNewFileName != sFileName)
                        {
                            System.IO.File.Copy(sFileName, sNewFileName, true);
                            System.IO.File.Delete(sFileName);
                        }
                        bSuccess = true;

                    }
                }
            }
            catch (Exception ex)
            {
                bSuccess = false;
            }
            return bSuccess;
        }

        /// <summary>
        /// Reads the whole image file into a MemoryStream and passes it to the stream overload.
        /// SetLength sizes the stream's buffer so the bytes can be read straight into GetBuffer().
        /// The stream's position stays 0, so the other overload reads from the start. Failures
        /// opening the image are not caught here.
        /// </summary>
        public static bool AddArt(string sFileName, string sArtFile)
        {
            System.IO.MemoryStream memStream = new System.IO.MemoryStream();
            System.IO.FileStream fStreamArt = System.IO.File.Open(sArtFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
            memStream.SetLength(fStreamArt.Length);
            fStreamArt.Read(memStream.GetBuffer(), 0, (int)fStreamArt.Length);
            fStreamArt.Close();
            return AddArt(sFileName, memStream);
        }

        /// <summary>
        /// Adds the image only to a file that has no pictures yet, saving it at once; a file that
        /// already has any picture is left alone and false is returned. The stream is read from its
        /// current position for as many bytes as its length.
        /// </summary>
        public static bool AddArt(string sFileName, System.IO.MemoryStream streamArt)
        {
            bool bSuccess = false;
            try
            {
                TagLib.File file = TagLib.File.Create(sFileName, TagLib.ReadStyle.Average);
                if (file != null)
                {
                    if (file.Tag.Pictures.Length == 0)
                    {
                        byte[] artData = new byte[streamArt.Length];
                        streamArt.Read(artData, 0, (int)streamArt.Length);

                        TagLib.ByteVector artContents = new TagLib.ByteVector(artData);
                        TagLib.Picture picBackup = new TagLib.Picture(artContents);

                        TagLib.Picture[] picArt = { picBackup };
                        file.Tag.Pictures = picArt;
                        file.Save();

                        bSuccess = true;
                    }
                }
            }
            catch (Exception ex)
            {
                bSuccess = false;
            }
            return bSuccess;
        }


        /// <summary>
        /// Same rule as the stream overload but with no try/catch, so open and save failures reach
        /// the caller.
        /// </summary>
        public static bool AddArt(string sFileName, byte[] byArt)
        {
            bool bSuccess = false;
            TagLib.File file = TagLib.File.Create(sFileName, TagLib.ReadStyle.Average);
            if (file != null)
            {
                if (file.Tag.Pictures.Length == 0)
                {
                    TagLib.ByteVector artContents = new TagLib.ByteVector(byArt);
                    TagLib.Picture picBackup = new TagLib.Picture(artContents);

                    TagLib.Picture[] picArt = { picBackup };
                    file.Tag.Pictures = picArt;
                    file.Save();

                    bSuccess = true;
                }
            }
            return bSuccess;
        }


        /// <summary>
        /// Returns the TagLib object for the first candidate MIME type whose reader accepts the
        /// file, with sNewName set to the path with its last extension replaced, or null when none
        /// matches. Only CorruptFileException moves on to the next candidate; any other exception
        /// leaves the method. Example: "a.dat" accepted as taglib/ogg gives "a.ogg"; "a" with no
        /// dot gives "a.ogg".
        /// </summary>
        public static TagLib.File DetectType(string sFileName, out string sNewName, ref string sMimeType)
        {
            sNewName = "";
            // Any name ending in "flv", in any letter case, returns null before any reader is
            // tried.
            if (sFileName.ToLower().EndsWith("flv"))
            {
                //TagLib doesn't exactly handle these FLV's, so just short-circuit if it's an FLV.
                return null;
            }
            TagLib.File file = null;
            foreach (MimeTypes mimeType in listMimeTypes)
            {
                try
                {
                    Trace.WriteLine("Trying " + mimeType.MimeType);
                    file = TagLib.File.Create(sFileName, mimeType.MimeType, TagLib.ReadStyle.Average);
                    if (file != null)
                    {
                        sMimeType = mimeType.MimeType;
                        int pos = sFileName.LastIndexOf(".");
                        if (pos > -1)
                        {
                            sNewName = sFileName.Substring(0, pos);
                        }
                        else
                        {
                            sNewName = sFileName;
                        }
                        sNewName += mimeType.Extension;
                        break;
                    }
                }
                catch (TagLib.CorruptFileException ex)
                {
                    Trace.WriteLine(mimeType.MimeType + " failed");
                }
            }
            return file;
        }

        /// <summary>
        /// Decodes to a WAV beside the source, encodes that to an MP3 beside it, and deletes the
        /// WAV either way. sNewName is the MP3 path only when encoding succeeded, while true is
        /// returned once decoding succeeded.
        /// </summary>
        public static bool ConverM4A(string sFileName, out string sNewName)
        {
            bool bRetVal = false;
            sNewName = "";
            string sWaveFile;
            if (ConverToWAV(sFileName, out sWaveFile))
            {
                string sMP3;
                if (ConverToMP3(sWaveFile, out sMP3))
                {
                    sNewName = sMP3;
                }
                System.IO.File.Delete(sWaveFile);
                bRetVal = true;
            }
            return bRetVal;
        }

        /// <summary>
        /// Runs faad.exe with -o to write "name.wav" next to the input, and returns true only on
        /// exit code 0. A name with no '.' runs nothing and returns false; any exception, such as
        /// the program not being found, also gives false.
        /// </summary>
        public static bool ConverToWAV(string sFileName, out string sWaveFileName)
        {
            bool bRetVal = false;
            sWaveFileName = "";
            try
            {
                using Process p = new Process();
                int pos = sFileName.LastIndexOf(".");
                if (pos > -1)
                {
                    sWaveFileName = sFileName.Substring(0, pos) + ".wav";
                    p.StartInfo.FileName = "faad.exe";
                    p.StartInfo.Arguments = "-o \"" + sWaveFileName + "\" \"" + sFileName + "\"";
                    p.StartInfo.ErrorDialog = false;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    p.Start();
                    // Waits up to five minutes (300000 ms) for the decoder, then stops it.
                    if (!p.WaitForExit(300000))
                        p.Kill(true);
                    if (p.ExitCode == 0)
                        bRetVal = true;
                    else
                        bRetVal = false;
                }
            }
            catch (Exception ex)
            {
                bRetVal = false;
            }
            return bRetVal;
        }
        /// <summary>
        /// Runs lame.exe with -V2 on the WAV to write "name.mp3" beside it, with the same timeout,
        /// exit-code and exception rules as ConverToWAV.
        /// </summary>
        public static bool ConverToMP3(string sFileName, out string sMP3FileName)
        {
            bool bRetVal = false;
            sMP3FileName = "";
            try
            {
                using Process p = new Process();
                int pos = sFileName.LastIndexOf(".");
                if (pos > -1)
                {
                    sMP3FileName = sFileName.Substring(0, pos) + ".mp3";
                    p.StartInfo.FileName = "lame.exe";
                    p.StartInfo.Arguments = "-V2 \"" + sFileName + "\" \"" + sMP3FileName + "\"";
                    p.StartInfo.ErrorDialog = false;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    p.Start();
                    if (!p.WaitForExit(300000))
                        p.Kill(true);
                    if (p.ExitCode == 0)
                        bRetVal = true;
                    else
                        bRetVal = false;
                }
            }
            catch (Exception ex)
            {
                bRetVal = false;
            }
            return bRetVal;
        }
    }
}
