// Stand-in for the MusicBrainz client library and the web service it queried: only the members
// Tagger's FingerPrint.cs calls. Track.Query answers from tracks.txt beside the program, which
// stands in for the MusicBrainz server (tab-separated: PUID, track id, release title, ASIN; one
// line a track and release).
using System;
using System.Collections.Generic;
using System.IO;

namespace MusicBrainz
{
    public class TrackQueryParameters
    {
        public string Puid { get; set; }
    }

    public class Release
    {
        readonly string title, asin;

        internal Release(string title, string asin)
        {
            this.title = title;
            this.asin = asin;
        }

        public string GetTitle() { return title; }
        public string GetAsin() { return asin; }
    }

    public class Track
    {
        readonly List<Release> releases = new List<Release>();

        Track(string id) { Id = id; }

        public string Id { get; private set; }

        public IList<Release> GetReleases() { return releases; }

        /// <summary>
        /// Returns each track whose PUID matches, in the table's order, with its releases in the
        /// table's order; an unknown PUID returns none.
        /// </summary>
        public static IList<Track> Query(TrackQueryParameters parameters)
        {
            List<Track> tracks = new List<Track>();
            foreach (string line in File.ReadLines(Path.Combine(AppContext.BaseDirectory, "tracks.txt")))
            {
                string[] fields = line.Split('\t');
                if (fields.Length < 4 || fields[0] != parameters.Puid)
                    continue;
                Track track = tracks.Find(t => t.Id == fields[1]);
                if (track == null)
                {
                    track = new Track(fields[1]);
                    tracks.Add(track);
                }
                track.releases.Add(new Release(fields[2], fields[3]));
            }
            return tracks;
        }
    }
}
