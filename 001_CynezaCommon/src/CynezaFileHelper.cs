namespace Cyneza.Common;

/// <summary>
/// Helpers for converting local files to the form CYNEZA Copilot expects.
/// </summary>
public static class CynezaFileHelper
{
    /// <summary>
    /// Create a CYNEZA Copilot file object entry from a file user-visible name, a Base64 data URI,
    /// and the MIME type.
    /// </summary>
    public static Dictionary<string, object?> CreateFileEntry(string name, string dataUri, string mimeType)
    {
        // Size is always 0 here because only the data URI is given, not the original byte count.
        return new Dictionary<string, object?>
        {
            ["name"] = name,
            ["url"] = dataUri,
            ["type"] = mimeType,
            ["size"] = 0
        };
    }

    /// <summary>
    /// Convert a local file path to a file entry Dictionary with Base64 data URI.
    /// Returns null if the file does not exist or an error occurs.
    /// </summary>
    public static Dictionary<string, object?>? CreateFileEntryFromPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        string resolved = path.Trim();
        // A relative path not found as given is resolved against the current working directory.
        if (!Path.IsPathRooted(resolved) && !File.Exists(resolved))
            resolved = Path.GetFullPath(resolved);

        // A missing file returns null rather than throwing, so callers can skip bad paths.
        if (!File.Exists(resolved))
            return null;

        try
        {
            byte[] bytes = File.ReadAllBytes(resolved);
            string b64 = Convert.ToBase64String(bytes);
            string name = Path.GetFileName(resolved);
            string mimeType = GuessMimeType(name);
            // For "a.png" holding bytes 1,2,3 this gives "data:image/png;base64,AQID".
            string dataUri = "data:" + mimeType + ";base64," + b64;
            return new Dictionary<string, object?>
            {
                ["name"] = name,
                ["url"] = dataUri,
                ["type"] = mimeType,
                ["size"] = bytes.Length
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Guess MIME type from file extension.
    /// </summary>
    public static string GuessMimeType(string fileName)
    {
        // Lower-casing makes ".PNG" and ".png" match; a name with no extension gets the fallback
        // type.
        string ext = Path.GetExtension(fileName).ToLowerInvariant();
        return ext switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".svg" => "image/svg+xml",
            ".bmp" => "image/bmp",
            ".pdf" => "application/pdf",
            ".csv" => "text/csv",
            ".json" => "application/json",
            ".txt" => "text/plain",
            ".xml" => "application/xml",
            ".zip" => "application/zip",
            _ => "application/octet-stream"
        };
    }
}
