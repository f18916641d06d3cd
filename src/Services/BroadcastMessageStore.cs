/*
 * Keeps dismissed broadcast message ids as a JSON string array in a per-user application data
 * file. MarkDismissed loads the whole set, adds the trimmed id and rewrites the file only if the
 * id was new. Ids compare case-insensitively, and read or write failures are swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ElroRia.Services;

public static class BroadcastMessageStore
{
    /// <summary>
    /// Recomputed on each access, under the roaming ApplicationData folder in an ElroRia subfolder.
    /// </summary>
    private static string StorePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ElroRia", "dismissed-messages.json");

    public static HashSet<string> LoadDismissedIds()
    {
        try
        {
            if (!File.Exists(StorePath))
            {
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            return ParseDismissedIds(File.ReadAllText(StorePath));
        }
        catch
        {
            // A missing, unreadable or locked file reads as "nothing dismissed", so messages show
            // again rather than throwing.
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    public static void MarkDismissed(string messageId)
    {
        if (string.IsNullOrWhiteSpace(messageId))
        {
            return;
        }

        try
        {
            HashSet<string> ids = LoadDismissedIds();
            // Add returns false for a duplicate, e.g. "ABC" when "abc" is stored, so the file is
            // not rewritten.
            if (!ids.Add(messageId.Trim()))
            {
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
            File.WriteAllText(StorePath, SerializeDismissedIds(ids));
        }
        catch
        {
        }
    }

    public static HashSet<string> ParseDismissedIds(string? json)
    {
        HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                // Malformed JSON or a JSON null gives an empty set; blank entries are skipped, so
                // [" a ", ""] yields {"a"}.
                List<string> list = JsonConvert.DeserializeObject<List<string>>(json) ?? new List<string>();
                foreach (string value in list)
                {
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        ids.Add(value.Trim());
                    }
                }
            }
            catch
            {
            }
        }

        return ids;
    }

    public static string SerializeDismissedIds(IEnumerable<string> ids)
    {
        return JsonConvert.SerializeObject(new List<string>(ids));
    }
}
