/*
 * Translates English interface text using launcher/lang.txt beside the program, read once on first
 * call and cached; a string without an entry comes back unchanged.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

internal static class Lang
{
    private static Dictionary<string, string> table;
    public static string T(string english)
    {
        if (table == null)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            try
            {
                string f = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher"), "lang.txt");
                if (File.Exists(f))
                    foreach (string line in File.ReadAllLines(f, Encoding.UTF8))
                        if (line.Length != 0 && line[0] != '#')
                        {
                            int eq = line.IndexOf('=');
                            // Splits at the first '=', so values may hold '='; a line starting
                            // with '=' is skipped and a repeated key keeps its last value.
                            if (eq > 0) d[line.Substring(0, eq)] = line.Substring(eq + 1);
                        }
            }
            catch { }
            table = d;
        }
        string t;
        return table.TryGetValue(english, out t) ? t : english;
    }
}
