/*
 * Describes a language pack file by id, display name and path, read from the file name and a few
 * leading comment lines rather than the whole pack.
 */
using System.IO;
using System.Text;

namespace TELVIBEX.Resources.Localization
{
    public sealed class LangPack
    {
        public string Id { get; init; }

        public string DisplayName { get; init; }

        public string FilePath { get; init; }

        internal static LangPack PeekHeader(string path)
        {
            // For lang_Deu.lang the id is Deu; the prefix test ignores case, and a stem without
            // the prefix gives null.
            string stem = Path.GetFileNameWithoutExtension(path);
            if (!stem.StartsWith("lang_", System.StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            string id = stem.Substring("lang_".Length);
            string displayName = id;

            try
            {
                using var reader = new StreamReader(path, Encoding.UTF8);
                // Only the first ten lines are read, blank ones included, and the scan stops at
                // the first line that is not a # or ; comment.
                for (int i = 0; i < 10; i++)
                {
                    string line = reader.ReadLine();
                    if (line == null)
                    {
                        break;
                    }

                    line = line.TrimEnd();
                    if (line.Length == 0)
                    {
                        continue;
                    }

                    if (line[0] != '#' && line[0] != ';')
                    {
                        break;
                    }

                    // A line such as # DisplayName = X sets the display name; the name match
                    // ignores case.
                    string comment = line.Substring(1).TrimStart();
                    int eq = comment.IndexOf('=');
                    if (eq <= 0)
                    {
                        continue;
                    }

                    string key = comment.Substring(0, eq).Trim();
                    if (string.Equals(key, "DisplayName", System.StringComparison.OrdinalIgnoreCase))
                    {
                        displayName = comment.Substring(eq + 1).Trim();
                        break;
                    }
                }
            }
            catch
            {
            }

            // Read errors are swallowed, so a pack is still returned, with its id as display name
            // when no header set one.
            return new LangPack
            {
                Id = id,
                DisplayName = displayName,
                FilePath = path,
            };
        }
    }
}
