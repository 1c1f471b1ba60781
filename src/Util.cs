/*
 * Removes the Windows reserved path characters plus '.' and '~' so the string can serve as a file
 * name.
 */
using System;

static class Util
{
    public static string strip_invalid_chars(string str)
    {
        // An empty string returns unchanged.
        if (str.Length == 0)
            return str;
        str = str.Replace("\\", "");
        str = str.Replace("/", "");
        str = str.Replace(":", "");
        str = str.Replace("*", "");
        str = str.Replace("?", "");
        str = str.Replace("\"", "");
        str = str.Replace("<", "");
        str = str.Replace(">", "");
        str = str.Replace("|", "");
        str = str.Replace(".", "");
        str = str.Replace("~", "");
        return str;
    }
}
