/*
 * Fills empty image-like fields in a request body with a viewport image data URI, first at the top
 * level and then inside a fixed set of nested envelope keys. The deep method runs the alias fill
 * on the body, then converts each envelope value to a mutable dictionary, fills it, and writes it
 * back. A field counts as empty when it is missing, null, a whitespace string, a JSON undefined or
 * null, or an empty JSON array. Any other value is kept.
 */
using System.Text.Json;

namespace Cyneza.Common;

/// <summary>
/// Shared pre-POST augmentation for Cyneza workflow runs.
///
/// **Viewport image** (<see cref="ApplyViewportImageAliasesDeep"/>): fills empty
/// image-shaped fields (<c>image</c>, <c>referenceImage</c>, <c>start_image</c>,
/// <c>input_image</c> and similar) with the viewport capture.
/// </summary>
public static class CynezaViewportRequestHelper
{
    /// <summary>
    /// Only these keys are descended into, and only one level deep.
    /// </summary>
    private static readonly string[] NestedObjectKeys = ["input", "payload", "data", "variables"];

    /// <summary>
    /// Top-level fill with the alias set, then the same set
    /// under known nested envelope keys.
    /// </summary>
    public static void ApplyViewportImageAliasesDeep(Dictionary<string, object> body, string imageDataUri)
    {
        // An empty URI leaves the body untouched, including the nested envelopes.
        if (string.IsNullOrEmpty(imageDataUri))
            return;

        ApplyViewportImageAliases(body, imageDataUri);

        foreach (var nested in NestedObjectKeys)
        {
            if (!body.TryGetValue(nested, out var raw))
                continue;
            var map = CoerceToMutableStringObjectMap(raw);
            if (map != null)
            {
                ApplyViewportImageAliases(map, imageDataUri);
                // The write-back is needed because a JsonElement envelope is turned into a new
                // dictionary, so without it the filled keys would be lost. A value that was
                // already a dictionary is the same instance.
                body[nested] = map;
            }
        }
    }

    /// <summary>Set common image-ish keys when the value is missing or unset/empty.</summary>
    public static void ApplyViewportImageAliases(Dictionary<string, object> body, string imageDataUri)
    {
        if (string.IsNullOrEmpty(imageDataUri))
            return;

        string[] toWrite =
        [
            "image",
            "referenceImage",
            "reference_image",
            "startImage",
            "start_image",
            "input_image",
            "sourceImage",
            "source_image",
            "first_frame",
            "firstFrame",
        ];

        foreach (var key in toWrite)
        {
            // Non-empty values are kept: "image": "  " is overwritten, but "image": {"url": "..."}
            // is left as is.
            if (!IsUnsetOrEmpty(body, key))
                continue;
            body[key] = imageDataUri;
        }
    }

    /// <summary>
    /// JSON deserialization yields <see cref="JsonElement"/> for nested maps, not
    /// <see cref="Dictionary{TKey,TValue}"/>.
    /// </summary>
    private static Dictionary<string, object>? CoerceToMutableStringObjectMap(object? value)
    {
        if (value is Dictionary<string, object> d)
            return d;
        if (value is JsonElement el && el.ValueKind == JsonValueKind.Object)
        {
            try
            {
                // Values inside the returned map are JsonElement again, so deeper objects stay
                // read-only. A parse failure returns null, and that envelope key is skipped.
                return JsonSerializer.Deserialize<Dictionary<string, object>>(el.GetRawText());
            }
            catch
            {
                return null;
            }
        }
        return null;
    }

    private static bool IsUnsetOrEmpty(Dictionary<string, object> body, string key)
    {
        if (!body.TryGetValue(key, out var v))
            return true;
        return IsValueEmpty(v);
    }

    private static bool IsValueEmpty(object? value)
    {
        switch (value)
        {
            case null:
                return true;
            case string s:
                return string.IsNullOrWhiteSpace(s);
            case JsonElement el:
                switch (el.ValueKind)
                {
                    case JsonValueKind.Undefined:
                        return true;
                    case JsonValueKind.Null:
                        return true;
                    case JsonValueKind.String:
                        return string.IsNullOrWhiteSpace(el.GetString());
                    case JsonValueKind.Array:
                        // [] counts as unset, but ["x"] is a value to keep.
                        return el.GetArrayLength() == 0;
                    case JsonValueKind.Object:
                        return false;
                    default:
                        return false;
                }
        }
        // Numbers, booleans and any other object type count as set.
        return false;
    }
}
