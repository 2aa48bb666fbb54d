/*
 * Classifies a run result string as an image, video, 3D model or plain text for preview. Parse
 * first looks for a base64 image anywhere in the result parsed as JSON, then walks the JSON tree
 * for a video URL and then a model URL. Last, it treats the whole trimmed string as a video or
 * model URL. Input that is not valid JSON skips the JSON passes without error, and anything
 * unmatched becomes Text. Every search returns the first match in document order.
 */
namespace WelteTo.Canvas;

using System;
using System.Text.Json;

public enum CynezaRunPreviewKind
{
    Text,
    Image,
    Video,
    Model3d
}

/// <summary>
/// Parse fills at most one of OpenUrl and ImageBase64, matching Kind; Text results leave both null.
/// </summary>
public struct CynezaRunPreviewInfo
{
    public CynezaRunPreviewKind Kind { get; set; }
    public string OpenUrl { get; set; }
    public string ImageBase64 { get; set; }

    public static CynezaRunPreviewInfo Text() => new CynezaRunPreviewInfo { Kind = CynezaRunPreviewKind.Text };
}

internal static class CynezaRunResultMedia
{
    /// <summary>
    /// Extensions are matched case-insensitively as substrings anywhere in the URL, so one inside a
    /// query string or a folder name also counts.
    /// </summary>
    private static readonly string[] VideoExtensions = { ".mp4", ".webm", ".mov", ".m4v", ".mkv", ".avi" };
    private static readonly string[] ModelExtensions = { ".glb", ".gltf", ".obj", ".stl", ".fbx", ".usdz" };

    private static bool CiContains(string s, string sub) =>
        s.IndexOf(sub, StringComparison.OrdinalIgnoreCase) >= 0;

    public static CynezaRunPreviewInfo Parse(string result)
    {
        // Null, empty or whitespace-only input is classed as Text without any parsing.
        if (string.IsNullOrWhiteSpace(result))
            return CynezaRunPreviewInfo.Text();

        // The image check parses the JSON on its own and runs before the video and model passes. A
        // result that holds both an image string and a video URL is therefore reported as Image.
        var img = TryExtractImageBase64(result);
        if (!string.IsNullOrEmpty(img))
            return new CynezaRunPreviewInfo { Kind = CynezaRunPreviewKind.Image, ImageBase64 = img };

        try
        {
            using (var doc = JsonDocument.Parse(result))
            {
                // Video is checked across the whole tree before model, so a video URL anywhere
                // beats a model URL that appears earlier.
                if (TryFindVideoUrl(doc.RootElement, out var videoUrl))
                    return new CynezaRunPreviewInfo
                    {
                        Kind = CynezaRunPreviewKind.Video,
                        OpenUrl = videoUrl
                    };
                if (TryFindModelUrl(doc.RootElement, out var modelUrl))
                    return new CynezaRunPreviewInfo
                    {
                        Kind = CynezaRunPreviewKind.Model3d,
                        OpenUrl = modelUrl
                    };
            }
        }
        catch { }

        // Reached when the JSON passes find nothing or the input is not JSON. A bare http link
        // ending in .glb, for example, becomes Model3d here, while a quoted JSON string literal
        // was already handled above.
        var trim = result.Trim();
        if (LooksLikeVideoUrl(trim))
            return new CynezaRunPreviewInfo { Kind = CynezaRunPreviewKind.Video, OpenUrl = trim };
        if (LooksLikeModelUrl(trim))
            return new CynezaRunPreviewInfo { Kind = CynezaRunPreviewKind.Model3d, OpenUrl = trim };

        return CynezaRunPreviewInfo.Text();
    }

    private static string TryExtractImageBase64(string resultJson)
    {
        try
        {
            using (var doc = JsonDocument.Parse(resultJson))
                return TryGetBase64ImageFromElement(doc.RootElement);
        }
        catch
        {
            return null;
        }
    }

    private static string TryGetBase64ImageFromElement(JsonElement el)
    {
        if (el.ValueKind == JsonValueKind.String)
        {
            var s = el.GetString() ?? "";
            // A string counts as an image if it is a data:image/ URI of any length. It also counts
            // if it is over 100 characters and starts with either of two fixed raw base64
            // prefixes, and that prefix test is case-sensitive.
            if (s.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) ||
                (s.Length > 100 && (s.StartsWith("/9j/") || s.StartsWith("iVBOR"))))
                return s;
            return null;
        }

        // Objects and arrays are searched depth-first; numbers, booleans and null yield null.
        if (el.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in el.EnumerateObject())
            {
                var r = TryGetBase64ImageFromElement(prop.Value);
                if (r != null) return r;
            }
        }

        if (el.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in el.EnumerateArray())
            {
                var r = TryGetBase64ImageFromElement(item);
                if (r != null) return r;
            }
        }

        return null;
    }

    private static bool TryFindVideoUrl(JsonElement el, out string url)
    {
        url = null;
        if (el.ValueKind == JsonValueKind.String)
        {
            var s = el.GetString() ?? "";
            // A data:video/ URI is accepted directly, bypassing the http/file prefix rule in
            // LooksLikeVideoUrl.
            if (s.StartsWith("data:video/", StringComparison.OrdinalIgnoreCase))
            {
                url = s;
                return true;
            }

            if (LooksLikeVideoUrl(s))
            {
                url = s;
                return true;
            }

            return false;
        }

        if (el.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in el.EnumerateObject())
            {
                var key = prop.Name;
                // Both branches recurse into the value the same way, so every property is searched
                // in document order whatever its name. The first match returns true with url set.
                if (CiContains(key, "video") || CiContains(key, "mp4") || key.Equals("url", StringComparison.OrdinalIgnoreCase)
                    || key.Equals("href", StringComparison.OrdinalIgnoreCase))
                {
                    if (TryFindVideoUrl(prop.Value, out url))
                        return true;
                }
                else if (TryFindVideoUrl(prop.Value, out url))
                    return true;
            }
        }

        if (el.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in el.EnumerateArray())
            {
                if (TryFindVideoUrl(item, out url))
                    return true;
            }
        }

        return false;
    }

    private static bool TryFindModelUrl(JsonElement el, out string url)
    {
        url = null;
        if (el.ValueKind == JsonValueKind.String)
        {
            var s = el.GetString() ?? "";
            if (LooksLikeModelUrl(s))
            {
                url = s;
                return true;
            }

            return false;
        }

        if (el.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in el.EnumerateObject())
            {
                var key = prop.Name;
                // As in TryFindVideoUrl, the key test leads to the same recursion either way.
                // Unlike the video search, no data: URI form is accepted for models.
                if (CiContains(key, "model") || CiContains(key, "gltf") || CiContains(key, "mesh")
                    || key.Equals("url", StringComparison.OrdinalIgnoreCase)
                    || key.Equals("asset", StringComparison.OrdinalIgnoreCase))
                {
                    if (TryFindModelUrl(prop.Value, out url))
                        return true;
                }
                else if (TryFindModelUrl(prop.Value, out url))
                    return true;
            }
        }

        if (el.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in el.EnumerateArray())
            {
                if (TryFindModelUrl(item, out url))
                    return true;
            }
        }

        return false;
    }

    private static bool LooksLikeVideoUrl(string s)
    {
        // A video URL needs at least 8 characters and an http or file: prefix ("http" also covers
        // https). After that, any video extension or the substrings /video, youtube.com or
        // youtu.be/ qualify. For example, an http link ending in clip.MP4 passes through the .mp4
        // extension match.
        if (string.IsNullOrWhiteSpace(s) || s.Length < 8)
            return false;
        if (!s.StartsWith("http", StringComparison.OrdinalIgnoreCase) && !s.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            return false;
        foreach (var ext in VideoExtensions)
        {
            if (CiContains(s, ext))
                return true;
        }

        return CiContains(s, "/video") || CiContains(s, "youtube.com") || CiContains(s, "youtu.be/");
    }

    private static bool LooksLikeModelUrl(string s)
    {
        // Uses the same prefix rule as video with a 5-character floor, but only the model
        // extension list qualifies; a string such as file:a.obj passes.
        if (string.IsNullOrWhiteSpace(s) || s.Length < 5)
            return false;
        if (!s.StartsWith("http", StringComparison.OrdinalIgnoreCase) && !s.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            return false;
        foreach (var ext in ModelExtensions)
        {
            if (CiContains(s, ext))
                return true;
        }

        return false;
    }
}
