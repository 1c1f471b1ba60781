/*
 * Stand-in for the native FingerPrint library and the MusicDNS service behind it, which can't be
 * had here. GetSongInfo fingerprints the file's audio bytes (a 64-bit FNV-1a hash, in hex, of the
 * file less a leading ID3v2 tag and a trailing 128-byte ID3v1 tag, so tagging doesn't change it)
 * and looks it up in songs.txt beside this library, which stands in for the service
 * (tab-separated: fingerprint, title, artist, PUID, genre).
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define FIELD 255 /* each buffer the caller hands in holds 255 characters */

static int fail(char *err, const char *reason, const char *print)
{
    snprintf(err, FIELD, "%s%s", reason, print);
    fprintf(stderr, "%s\n", err);
    return 0;
}

static int fingerprint(const char *file, char *print)
{
    FILE *f = fopen(file, "rb");
    if (f == NULL)
        return 0;
    fseek(f, 0, SEEK_END);
    long size = ftell(f), start = 0, end = size;
    unsigned char *data = malloc(size > 0 ? size : 1);
    fseek(f, 0, SEEK_SET);
    int read = size >= 0 && data != NULL && fread(data, 1, size, f) == (size_t)size;
    fclose(f);
    if (!read)
    {
        free(data);
        return 0;
    }
    if (size >= 10 && memcmp(data, "ID3", 3) == 0)
        start = 10 + ((data[6] & 0x7f) << 21 | (data[7] & 0x7f) << 14 | (data[8] & 0x7f) << 7 | (data[9] & 0x7f))
            + (data[5] & 0x10 ? 10 : 0);
    if (end - start >= 128 && memcmp(data + end - 128, "TAG", 3) == 0)
        end -= 128;
    uint64_t hash = 14695981039346656037ULL;
    for (long i = start; i < end; i++)
        hash = (hash ^ data[i]) * 1099511628211ULL;
    free(data);
    sprintf(print, "%016llx", (unsigned long long)hash);
    return 1;
}

int GetSongInfo(const char *file, char *title, char *artist, char *puid, char *genre, char *err)
{
    char print[17], path[4096], line[4 * FIELD];
    if (!fingerprint(file, print))
        return fail(err, "Can't read ", file);

    Dl_info self;
    dladdr((void *)GetSongInfo, &self);
    snprintf(path, sizeof path, "%s", self.dli_fname);
    char *slash = strrchr(path, '/');
    strcpy(slash ? slash + 1 : path, "songs.txt"); /* shorter than the library's own name */
    FILE *songs = fopen(path, "r");
    if (songs == NULL)
        return fail(err, "Can't read songs.txt; fingerprint ", print);

    char *fields[5];
    while (fgets(line, sizeof line, songs))
    {
        line[strcspn(line, "\r\n")] = 0;
        int n = 0;
        for (char *field = strtok(line, "\t"); field && n < 5; field = strtok(NULL, "\t"))
            fields[n++] = field;
        if (n == 5 && strcmp(fields[0], print) == 0)
        {
            fclose(songs);
            char *out[4] = { title, artist, puid, genre };
            for (int i = 0; i < 4; i++)
                snprintf(out[i], FIELD, "%s", fields[i + 1]);
            return 1;
        }
    }
    fclose(songs);
    return fail(err, "Song not found; fingerprint ", print);
}
