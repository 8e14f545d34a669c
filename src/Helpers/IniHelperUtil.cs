/*
 * Rewrites one key=value line in an INI-style text file by reading all its lines and writing them
 * all back.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace YokogawaManager.Helpers;

public static class IniHelperUtil
{
    public static void WriteIniSectionKeyValue(string path, string keyName, string keyValue)
    {
        var lineas = File.ReadAllLines(path);
        for (int i = 0; i < lineas.Length; i++)
        {
            // The pattern finds "key=" where it is neither right after '[' nor right before ']'.
            // Only the first matching line is replaced, so "Port=4096" becomes "Port=5000". With
            // no match, the file is written back unchanged.
            if (!string.IsNullOrEmpty(Regex.Match(lineas[i], @"(?<!\[)(" + keyName + @"=)(?!\])").Value))
            {
                lineas[i] = keyName + @"=" + keyValue;
                break;
            }
        }

        File.WriteAllLines(path, lineas);
    }
}
