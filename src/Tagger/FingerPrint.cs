/*
 * Identifies an audio file through the native GetSongInfo export. When that export returns a PUID,
 * the code looks the track up on MusicBrainz to get the album, ASIN and track id. The public
 * overload wraps the native call, copies its StringBuilder buffers into strings and returns every
 * result through ref parameters.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using MusicBrainz;

namespace Tagger
{
    public class FingerPrint
    {
        [DllImport("FingerPrint.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern bool GetSongInfo(string sFileName, StringBuilder sTitle, StringBuilder sArtist, StringBuilder sPUID, StringBuilder sbGenre, StringBuilder sErr);

        public static bool GetSongInfo(string sFileName, ref string sTitle, ref string sArtist, ref string sAlbum, ref string sPUID, ref string sASIN, ref string sMMID, ref string sGenre)
        {
            bool success = false;
            try
            {
                // Each buffer starts with room for 255 characters for the native call to fill.
                StringBuilder sbTitle = new StringBuilder(255);
                StringBuilder sbArtist = new StringBuilder(255);
                StringBuilder sbPUID = new StringBuilder(255);
                StringBuilder sbErr = new StringBuilder(255);
                StringBuilder sbGenre = new StringBuilder(255);

                if (GetSongInfo(sFileName, sbTitle, sbArtist, sbPUID, sbGenre, sbErr))
                {
                    sTitle = sbTitle.ToString();
                    sArtist = sbArtist.ToString();
                    sPUID = sbPUID.ToString();
                    sGenre = sbGenre.ToString();

                    // A non-empty title alone counts as success, even when no PUID comes back or
                    // MusicBrainz finds nothing; in that case album, ASIN and track id keep the
                    // caller's values.
                    if (sTitle.Length > 0)
                    {
                        success = true;
                        if (sPUID.Length > 0)
                        {
                            TrackQueryParameters tqp = new TrackQueryParameters();
                            tqp.Puid = sPUID;
                            var tracks = Track.Query(tqp);
                            // Stops at the first track with a non-null release list; its first
                            // release, if any, gives ASIN and album, and its id is kept either
                            // way.
                            foreach (Track track in tracks)
                            {
                                var releases = track.GetReleases();
                                if (releases != null)
                                {
                                    if (releases.Count() > 0)
                                    {
                                        sASIN = releases[0].GetAsin();
                                        sAlbum = releases[0].GetTitle();
                                    }
                                    sMMID = track.Id;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERR: Exception: " + ex.Message);
                success = false;
            }
            return success;
        }
    }
}
