/*
 * Turns Cyneza API result JSON into text, media links, saved media files and System.Drawing
 * bitmaps. Most public entry points parse the JSON and may narrow it with a dot path. They then
 * walk the tree with CollectAllMedia (every match) or CollectMediaAndText (first match per kind),
 * which sort strings into image, video, model or text by data-URL prefix, base64 prefix, URL
 * extension or enclosing property name. Extract saves each hit through ResolveToLocalPath, while
 * the bitmap methods decode in memory via ImageSharp with a GDI+ fallback. Downloads share one
 * static HttpClient and block the calling thread, and parse, download and decode failures are
 * caught and show up as empty, partial or fallback results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using Bitmap = System.Drawing.Bitmap;

namespace Cyneza.Common
{
    /// <summary>
    /// Extracts and prepares text, images, and videos from Cyneza API result JSON.
    /// Payloads are unwrapped recursively (arbitrarily nested objects/arrays, e.g. scene.image.url).
    /// </summary>
    public static class CynezaResultExtractor
    {
        /// <summary>Max depth when unwrapping nested JSON values (e.g. image → url → data).</summary>
        private const int MaxJsonUnwrapDepth = 8;

        /// <summary>
        /// Long waits between polls can drop TLS reuse — keep a shared client with a generous timeout.
        /// </summary>
        private static HttpClient CreateMediaHttpClient()
        {
            // The 120-second timeout applies to each request. A request that exceeds it throws,
            // and the download helpers catch that and return null.
            var c = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
            // TryAddWithoutValidation adds the User-Agent value as-is, without header-format
            // parsing, and it is sent with every request made through this client.
            c.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "CynezaGrasshopper/1.0");
            return c;
        }

        /// <summary>
        /// Created once when the class is first used and shared by ResolveToLocalPath and
        /// BitmapFromUrlOrBase64, so every download reuses the same client and its connection pool.
        /// </summary>
        private static readonly HttpClient Http = CreateMediaHttpClient();

        private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
            { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp", ".tiff", ".tif", ".tga", ".pbm", ".pgm", ".ppm", ".pam", ".qoi", ".heic", ".heif", ".avif" };
        private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
            { ".mp4", ".webm", ".mov", ".avi", ".m4v", ".mkv" };
        private static readonly HashSet<string> ModelExtensions = new(StringComparer.OrdinalIgnoreCase)
            { ".glb", ".gltf", ".obj", ".3dm", ".stl" };
        /// <summary>JSON property names that often hold image URLs (used when URL path has no extension).</summary>
        private static readonly HashSet<string> ImageKeyHints = new(StringComparer.OrdinalIgnoreCase)
            { "image", "images", "img", "thumbnail", "thumb", "preview", "photo", "picture", "screenshot", "render", "output_image", "outputimage", "image_url", "imageurl", "image_uri", "src" };
        /// <summary>
        /// Key hints are consulted only when a URL has no extension or ends in .bin. Image hints
        /// are tried first, then video, then model.
        /// </summary>
        private static readonly HashSet<string> VideoKeyHints = new(StringComparer.OrdinalIgnoreCase)
            { "video", "clip", "mp4", "webm", "movie", "animation" };
        private static readonly HashSet<string> ModelKeyHints = new(StringComparer.OrdinalIgnoreCase)
            { "model", "mesh", "gltf", "glb", "asset", "geometry", "mesh_url", "model_url" };

        /// <summary>
        /// Prefer shallow human-facing keys before the first quoted "/9j/" substring in concatenated JSON.
        /// </summary>
        private static readonly string[] JsonValuePropertyPriority =
        {
            "image", "img", "thumbnail", "preview", "url", "href", "output", "result", "data", "content",
            "text", "message", "answer", "response", "body", "value", "error"
        };

        /// <summary>
        /// Result of Extract. Each list keeps the order in which media appeared in the JSON and
        /// holds no entries repeated case-insensitively, and each single-value property is the
        /// first list element or null. ImagePaths and ModelPaths hold only files that were written,
        /// while VideoPaths keeps the source URL or data string when saving failed.
        /// </summary>
        public class Extracted
        {
            /// <summary>Original text from the result (for display or user input).</summary>
            public string? Text { get; set; }
            /// <summary>Result <c>prompt</c> when present (common for Run2D / Run3D), else null.</summary>
            public string? Prompt { get; set; }
            /// <summary>Local path to the first image (first valid when result had more than one, e.g. 8 concepts).</summary>
            public string? ImagePath => ImagePaths.Count > 0 ? ImagePaths[0] : null;
            /// <summary>All image paths from the result (supports multiple/batch results).</summary>
            public List<string> ImagePaths { get; } = new List<string>();
            /// <summary>Local path, or the original URL when download failed; null if not present.</summary>
            public string? VideoPathOrUrl => VideoPaths.Count > 0 ? VideoPaths[0] : null;
            /// <summary>All video paths/URLs from the result.</summary>
            public List<string> VideoPaths { get; } = new List<string>();
            /// <summary>Local path to 3D model; null if not present or download failed.</summary>
            public string? ModelPath => ModelPaths.Count > 0 ? ModelPaths[0] : null;
            /// <summary>All model paths from the result.</summary>
            public List<string> ModelPaths { get; } = new List<string>();
        }

        /// <summary>
        /// Extract text, image, video, model from Cyneza result JSON.
        /// Images and videos are downloaded (or decoded from base64) to a local temp/output file so the component can display or pass them to other nodes.
        /// When path is provided (e.g. "result.choices.0.message.content"), that subtree is used.
        /// outputDirectory: when provided, media is saved to a "CynezaOutput" subfolder there; otherwise system temp.
        /// </summary>
        public static Extracted Extract(string resultJson, string? path = null, string? outputDirectory = null)
        {
            // Starts empty, and every early return below hands back this object with whatever has
            // been filled so far.
            var result = new Extracted();
            if (string.IsNullOrWhiteSpace(resultJson)) return result;

            try
            {
                // A parse failure throws here and lands in the catch below, so malformed JSON
                // yields an empty result with Prompt also unset.
                using var doc = JsonDocument.Parse(resultJson);
                var root = doc.RootElement;
                JsonElement el = root;

                // When a path is given but does not resolve, the method returns before Prompt is
                // read, so the caller gets a completely empty result.
                if (!string.IsNullOrWhiteSpace(path) && !TryResolvePath(root, path.Trim(), out el))
                    return result;

                var imageUrlsOrBase64 = new List<string>();
                var videoUrlsOrPaths = new List<string>();
                var modelUrlsOrPaths = new List<string>();
                var textCandidates = new List<string>();
                // Walks only the resolved subtree, gathering every distinct media string and each
                // short non-media string in document order.
                CollectAllMedia(el, null, imageUrlsOrBase64, videoUrlsOrPaths, modelUrlsOrPaths, textCandidates);

                foreach (var rawImage in imageUrlsOrBase64)
                {
                    // Task.Run moves the async download onto the thread pool, and GetResult blocks
                    // until it finishes, so the awaits inside do not depend on the caller's
                    // synchronization context. Items are saved one at a time, and a failed decode
                    // or download returns null and the image is dropped.
                    var local = Task.Run(() => ResolveToLocalPath(rawImage, "image", outputDirectory)).GetAwaiter().GetResult();
                    if (!string.IsNullOrEmpty(local) && !result.ImagePaths.Contains(local, StringComparer.OrdinalIgnoreCase))
                        result.ImagePaths.Add(local);
                }
                foreach (var rawVideo in videoUrlsOrPaths)
                {
                    // Unlike images and models, a video whose download or decode fails is kept as
                    // its original URL or data string, so VideoPaths can mix local files and
                    // remote links.
                    var local = Task.Run(() => ResolveToLocalPath(rawVideo, "video", outputDirectory)).GetAwaiter().GetResult() ?? rawVideo;
                    if (!string.IsNullOrEmpty(local) && !result.VideoPaths.Contains(local, StringComparer.OrdinalIgnoreCase))
                        result.VideoPaths.Add(local);
                }
                foreach (var rawModel in modelUrlsOrPaths)
                {
                    // Model strings are always http(s) URLs, so the saved file takes the URL's own
                    // extension or .bin. Failures are dropped as with images.
                    var local = Task.Run(() => ResolveToLocalPath(rawModel, "model", outputDirectory)).GetAwaiter().GetResult();
                    if (!string.IsNullOrEmpty(local) && !result.ModelPaths.Contains(local, StringComparer.OrdinalIgnoreCase))
                        result.ModelPaths.Add(local);
                }

                // Every candidate already has 1 to 4999 characters (see CollectAllMedia), so this
                // takes the first non-media string in document order. Text stays null when nothing
                // was collected.
                if (textCandidates.Count > 0)
                    result.Text = textCandidates.FirstOrDefault(s => s.Length > 0 && s.Length <= 10000) ?? "";

                // Prompt is read from the document root, not from the subtree chosen by path, so
                // it is found even when path points at a nested element.
                result.Prompt = TryGetPromptFromRoot(root);
            }
            catch
            {
                // Keep what was collected before a parse failure
            }

            return result;
        }

        /// <summary>
        /// Get the first image as a Bitmap from result JSON (url/base64) without saving to disk.
        /// Use this when you need a Bitmap directly (e.g. for a canvas preview).
        /// </summary>
        public static Bitmap? GetFirstImageBitmap(string resultJson, string? path = null)
        {
            if (string.IsNullOrWhiteSpace(resultJson)) return null;
            try
            {
                using var doc = JsonDocument.Parse(resultJson);
                var root = doc.RootElement;
                JsonElement el = root;
                if (!string.IsNullOrWhiteSpace(path) && !TryResolvePath(root, path.Trim(), out el))
                    return null;

                string? imageUrlOrBase64 = null;
                string? unusedVideo = null, unusedModel = null;
                // CollectMediaAndText keeps only the first image string in document order. The
                // video and model slots and the text list are filled but discarded.
                CollectMediaAndText(el, null, ref imageUrlOrBase64, ref unusedVideo, ref unusedModel, new List<string>());
                if (string.IsNullOrEmpty(imageUrlOrBase64)) return null;
                // Only this first candidate is tried: if it fails to download or decode, null is
                // returned without falling back to later images. The caller owns the returned
                // Bitmap and should dispose it.
                return BitmapFromUrlOrBase64(imageUrlOrBase64);
            }
            catch
            {
                // ignore
            }
            return null;
        }

        /// <summary>
        /// Get all image Bitmaps from result JSON (e.g. 8 concepts from one run). No disk write.
        /// </summary>
        public static List<Bitmap> GetAllImageBitmaps(string resultJson, string? path = null)
        {
            var list = new List<Bitmap>();
            if (string.IsNullOrWhiteSpace(resultJson)) return list;
            try
            {
                using var doc = JsonDocument.Parse(resultJson);
                var root = doc.RootElement;
                JsonElement el = root;
                if (!string.IsNullOrWhiteSpace(path) && !TryResolvePath(root, path.Trim(), out el))
                    return list;

                var imageUrls = new List<string>();
                // Throwaway lists receive the video, model and text hits, so only distinct image
                // strings remain.
                CollectAllMedia(el, null, imageUrls, new List<string>(), new List<string>(), new List<string>());
                foreach (var urlOrBase64 in imageUrls)
                {
                    // Each image is downloaded or decoded synchronously in turn, and ones that
                    // fail are skipped. The list can therefore be shorter than the number of image
                    // strings found, and each Bitmap returned is the caller's to dispose.
                    var bmp = BitmapFromUrlOrBase64(urlOrBase64);
                    if (bmp != null) list.Add(bmp);
                }
            }
            catch
            {
                // ignore
            }
            return list;
        }

        /// <summary>
        /// Get all image URL/base64 strings from result JSON (no disk write). Caller can open these in a media viewer.
        /// </summary>
        public static List<string> GetAllImageUrls(string resultJson, string? path = null)
        {
            var list = new List<string>();
            if (string.IsNullOrWhiteSpace(resultJson)) return list;
            try
            {
                using var doc = JsonDocument.Parse(resultJson);
                var root = doc.RootElement;
                JsonElement el = root;
                if (!string.IsNullOrWhiteSpace(path) && !TryResolvePath(root, path.Trim(), out el))
                    return list;

                var imageUrls = new List<string>();
                CollectAllMedia(el, null, imageUrls, new List<string>(), new List<string>(), new List<string>());
                // Strings are returned raw, URLs and data/base64 payloads alike, already
                // deduplicated case-insensitively, with nothing downloaded or written.
                list.AddRange(imageUrls);
            }
            catch
            {
                // ignore
            }
            return list;
        }

        /// <summary>Get all video URL/base64 strings from result JSON (no disk write).</summary>
        public static List<string> GetAllVideoUrls(string resultJson, string? path = null)
        {
            var list = new List<string>();
            if (string.IsNullOrWhiteSpace(resultJson)) return list;
            try
            {
                using var doc = JsonDocument.Parse(resultJson);
                var root = doc.RootElement;
                JsonElement el = root;
                if (!string.IsNullOrWhiteSpace(path) && !TryResolvePath(root, path.Trim(), out el))
                    return list;

                var videoUrls = new List<string>();
                // Same walk as GetAllImageUrls, keeping the video list instead. data:video/
                // strings count, as do URLs whose extension or key hint marks a video.
                CollectAllMedia(el, null, new List<string>(), videoUrls, new List<string>(), new List<string>());
                list.AddRange(videoUrls);
            }
            catch
            {
                // ignore
            }
            return list;
        }

        /// <summary>Get all model URL/base64 strings from result JSON (no disk write).</summary>
        public static List<string> GetAllModelUrls(string resultJson, string? path = null)
        {
            var list = new List<string>();
            if (string.IsNullOrWhiteSpace(resultJson)) return list;
            try
            {
                using var doc = JsonDocument.Parse(resultJson);
                var root = doc.RootElement;
                JsonElement el = root;
                if (!string.IsNullOrWhiteSpace(path) && !TryResolvePath(root, path.Trim(), out el))
                    return list;

                var modelUrls = new List<string>();
                // Model hits come only from http(s) URLs with a model extension or a model key
                // hint, since no data-URL prefix is classified as a model.
                CollectAllMedia(el, null, new List<string>(), new List<string>(), modelUrls, new List<string>());
                list.AddRange(modelUrls);
            }
            catch
            {
                // ignore
            }
            return list;
        }

        /// <summary>
        /// Scene extractor "Value" output must be a single media link (image / video / model), not JSON.
        /// <paramref name="formattedLine"/> uses <c>kind: url</c> for clipboard / display.
        /// </summary>
        public static void GetPrimaryMediaStrings(string? resultJson, string? path, out string formattedLine, out string plainValue)
        {
            formattedLine = "";
            plainValue = "";
            if (string.IsNullOrWhiteSpace(resultJson))
                return;
            // Trimmed once so that the JSON parse and the plain-URL fallback in the catch see the
            // same text.
            var raw = resultJson.Trim();
            try
            {
                using var doc = JsonDocument.Parse(raw);
                var root = doc.RootElement;
                JsonElement el = root;
                if (!string.IsNullOrWhiteSpace(path) && !TryResolvePath(root, path.Trim(), out el))
                    return;

                string? imageUrlOrBase64 = null;
                string? videoUrlOrBase64 = null;
                string? modelUrlOrBase64 = null;
                // Takes the first image, video and model in document order. The checks below
                // choose by kind, not by position, so an image anywhere in the subtree wins over a
                // video that appears earlier.
                CollectMediaAndText(el, null, ref imageUrlOrBase64, ref videoUrlOrBase64, ref modelUrlOrBase64, new List<string>());

                if (!string.IsNullOrEmpty(imageUrlOrBase64))
                {
                    plainValue = imageUrlOrBase64;
                    formattedLine = $"image: {imageUrlOrBase64}";
                    return;
                }
                if (!string.IsNullOrEmpty(videoUrlOrBase64))
                {
                    plainValue = videoUrlOrBase64;
                    formattedLine = $"video: {videoUrlOrBase64}";
                    return;
                }
                // If no media of any kind is found, both outputs stay empty, even when the JSON
                // holds text.
                if (!string.IsNullOrEmpty(modelUrlOrBase64))
                {
                    plainValue = modelUrlOrBase64;
                    formattedLine = $"model: {modelUrlOrBase64}";
                }
            }
            catch
            {
                if (raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    plainValue = raw;
                    formattedLine = ClassifyRawHttpUrl(raw);
                }
            }
        }

        /// <summary>Plain clipboard string only (media link or http(s) URL from JSON).</summary>
        public static string GetPrimaryMediaPlainLink(string? resultJson, string? path = null)
        {
            // The formatted line is discarded, and an empty string comes back when no media link
            // is found.
            GetPrimaryMediaStrings(resultJson, path, out _, out var p);
            return p;
        }

        /// <summary>
        /// First terminal scalar from JSON in this order: common user-facing keys (unwrapping nested objects/arrays),
        /// then any string property, then nested objects/arrays. This avoids <c>$defs"/9j/..."</c> hits before
        /// <c>{"image":{"url":"https://..."}}</c>. Non-JSON text is returned as is; when no scalar is found,
        /// falls back to media link extraction.
        /// </summary>
        public static string GetPrimaryJsonPropertyValue(string? resultJson)
        {
            if (string.IsNullOrWhiteSpace(resultJson))
                return "";
            var raw = resultJson.Trim();
            try
            {
                using var doc = JsonDocument.Parse(raw);
                // An empty extracted string counts as no match. A number or boolean comes back as
                // its raw JSON text, such as "42" or "true".
                if (TryExtractPrimaryScalarString(doc.RootElement, 0, out var s) && !string.IsNullOrEmpty(s))
                    return s;
            }
            catch
            {
                // Text that is not JSON, such as a plain sentence or a bare URL, is returned
                // trimmed but otherwise unchanged.
                return raw;
            }

            // Reached only for parsed JSON with no usable scalar, e.g. {"a":null} or []. The input
            // is parsed again and a media link or an empty string is returned.
            return GetPrimaryMediaPlainLink(raw);
        }

        /// <summary>
        /// Unlike JsonElement.TryGetProperty, this matches the name case-insensitively and returns
        /// the first matching property in document order, so {"Image":…,"image":…} yields the
        /// "Image" value. Non-objects return false.
        /// </summary>
        private static bool TryGetPropertyIgnoreCase(JsonElement el, string name, out JsonElement child)
        {
            child = default;
            if (el.ValueKind != JsonValueKind.Object)
                return false;
            foreach (var p in el.EnumerateObject())
            {
                if (p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    child = p.Value;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Depth-first search for the first usable scalar. A string counts when it is non-empty
        /// after trimming and at most 500,000 characters long. Numbers and booleans return their
        /// raw text, and null never matches.
        /// </summary>
        private static bool TryExtractPrimaryScalarString(JsonElement el, int depth, out string? value)
        {
            value = null;
            if (depth > MaxJsonUnwrapDepth)
                return false;

            switch (el.ValueKind)
            {
                case JsonValueKind.String:
                    var s = el.GetString()?.Trim();
                    if (!string.IsNullOrEmpty(s) && s.Length <= 500_000)
                    {
                        value = s;
                        return true;
                    }
                    return false;
                case JsonValueKind.Number:
                case JsonValueKind.True:
                case JsonValueKind.False:
                    value = el.GetRawText();
                    return true;
                case JsonValueKind.Object:
                    foreach (var key in JsonValuePropertyPriority)
                    {
                        if (!TryGetPropertyIgnoreCase(el, key, out var hit))
                            continue;
                        if (hit.ValueKind == JsonValueKind.String)
                        {
                            var hs = hit.GetString()?.Trim();
                            if (!string.IsNullOrEmpty(hs) && hs.Length <= 500_000)
                            {
                                value = hs;
                                return true;
                            }
                        }
                        else if ((hit.ValueKind == JsonValueKind.Object || hit.ValueKind == JsonValueKind.Array)
                                 && TryExtractPrimaryScalarString(hit, depth + 1, out value))
                            return true;
                    }

                    // Second pass: the first direct string property in document order, whatever
                    // its name.
                    foreach (var p in el.EnumerateObject())
                    {
                        if (p.Value.ValueKind == JsonValueKind.String)
                        {
                            var ps = p.Value.GetString()?.Trim();
                            if (!string.IsNullOrEmpty(ps) && ps.Length <= 500_000)
                            {
                                value = ps;
                                return true;
                            }
                        }
                    }

                    // Third pass: recurse into nested objects and arrays in document order. No
                    // pass returns an object's number or boolean properties; those match only when
                    // reached as the element itself, such as a root number or an array's first
                    // item.
                    foreach (var p in el.EnumerateObject())
                    {
                        if (p.Value.ValueKind != JsonValueKind.Object && p.Value.ValueKind != JsonValueKind.Array)
                            continue;
                        if (TryExtractPrimaryScalarString(p.Value, depth + 1, out value))
                            return true;
                    }

                    return false;
                case JsonValueKind.Array:
                    if (el.GetArrayLength() == 0)
                        return false;
                    // Only the first element of an array is examined, and if it yields nothing,
                    // later elements are not tried.
                    return TryExtractPrimaryScalarString(el[0], depth + 1, out value);
                default:
                    return false;
            }
        }

        /// <summary>Resolve a dot-separated path such as "result.choices.0.message.content" (object keys and array indices).</summary>
        private static bool TryResolvePath(JsonElement root, string path, out JsonElement outElement)
        {
            outElement = default;
            var current = root;
            // Brackets become spaces, and both '.' and ' ' split segments, so
            // "result.choices[0].message" and "result.choices.0.message" both give result,
            // choices, 0, message. Empty segments are dropped, so a path made only of separators
            // resolves to the root.
            var segments = path.Replace("]", " ").Replace("[", " ").Split(new[] { '.', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var segment in segments)
            {
                // Object keys match case-sensitively here. On an object a numeric segment is
                // looked up as a key. On an array it must parse to an in-bounds index, otherwise
                // resolution fails and outElement stays default.
                if (current.ValueKind == JsonValueKind.Object && current.TryGetProperty(segment, out var next))
                    current = next;
                else if (current.ValueKind == JsonValueKind.Array && int.TryParse(segment, out var index) && index >= 0 && index < current.GetArrayLength())
                    current = current[index];
                else
                    return false;
            }
            outElement = current;
            return true;
        }

        /// <summary>
        /// Same extension test as the collectors but without key hints. URLs whose path has no
        /// known media extension, and strings the Uri constructor rejects, are labelled "link:".
        /// </summary>
        private static string ClassifyRawHttpUrl(string s)
        {
            try
            {
                var u = new Uri(s);
                var ext = Path.GetExtension(u.LocalPath);
                if (ImageExtensions.Contains(ext)) return $"image: {s}";
                if (VideoExtensions.Contains(ext)) return $"video: {s}";
                if (ModelExtensions.Contains(ext)) return $"model: {s}";
            }
            catch
            {
                // ignore
            }
            return $"link: {s}";
        }

        /// <summary>Returns result <c>prompt</c> / <c>input</c> when present at the root object.</summary>
        private static string? TryGetPromptFromRoot(JsonElement root)
        {
            // Only the root object is searched. Keys are matched case-sensitively in the listed
            // order, and the first string that is non-empty after trimming and at most 50,000
            // characters long is returned. A non-string value under a key, e.g. "message": {…}, is
            // skipped.
            if (root.ValueKind != JsonValueKind.Object)
                return null;
            foreach (var key in new[] { "prompt", "input", "user_input", "user_message", "message", "query", "text" })
            {
                if (!root.TryGetProperty(key, out var p) || p.ValueKind != JsonValueKind.String)
                    continue;
                var t = p.GetString()?.Trim();
                if (t != null && t.Length > 0 && t.Length <= 50_000)
                    return t;
            }
            return null;
        }

        /// <summary>Recursively collect first image, first video and first model from result JSON (url/path or base64).</summary>
        private static void CollectMediaAndText(
            JsonElement el,
            string? propertyName,
            ref string? imageUrlOrBase64,
            ref string? videoUrlOrBase64,
            ref string? modelUrlOrBase64,
            List<string> textCandidates)
        {
            // Strings are classified in a fixed order: data:image/ or long strings starting with
            // the /9j/ or iVBOR prefixes that the save code treats as JPEG and PNG base64, then
            // data:video/, then http(s) URLs, and otherwise text. Each ref slot is written only
            // while empty, so the first hit of each kind in document order wins.
            if (el.ValueKind == JsonValueKind.String)
            {
                var s = el.GetString() ?? "";
                // The 80-character minimum keeps short ordinary text that happens to start with
                // one of these prefixes from being taken as image data.
                if (s.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) || (s.Length > 80 && (s.StartsWith("/9j/") || s.StartsWith("iVBOR"))))
                {
                    if (string.IsNullOrEmpty(imageUrlOrBase64)) imageUrlOrBase64 = s;
                    return;
                }
                if (s.StartsWith("data:video/", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrEmpty(videoUrlOrBase64)) videoUrlOrBase64 = s;
                    return;
                }
                // Every http(s) string returns after this block, so URLs never become text
                // candidates, even when no media kind matches.
                if (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        var u = new Uri(s);
                        var ext = Path.GetExtension(u.LocalPath);
                        if (ImageExtensions.Contains(ext) && string.IsNullOrEmpty(imageUrlOrBase64))
                            imageUrlOrBase64 = s;
                        else if (VideoExtensions.Contains(ext) && string.IsNullOrEmpty(videoUrlOrBase64))
                            videoUrlOrBase64 = s;
                        else if (ModelExtensions.Contains(ext) && string.IsNullOrEmpty(modelUrlOrBase64))
                            modelUrlOrBase64 = s;
                        else if ((string.IsNullOrEmpty(ext) || ext.Equals(".bin", StringComparison.OrdinalIgnoreCase))
                                 && propertyName != null && propertyName.Length > 0)
                        {
                            // For array items propertyName is the key of the enclosing property,
                            // so every element of "images": [...] is checked against the hints for
                            // "images".
                            if (ImageKeyHints.Contains(propertyName) && string.IsNullOrEmpty(imageUrlOrBase64))
                                imageUrlOrBase64 = s;
                            else if (VideoKeyHints.Contains(propertyName) && string.IsNullOrEmpty(videoUrlOrBase64))
                                videoUrlOrBase64 = s;
                            else if (ModelKeyHints.Contains(propertyName) && string.IsNullOrEmpty(modelUrlOrBase64))
                                modelUrlOrBase64 = s;
                        }
                    }
                    catch
                    {
                        // not a valid absolute URI
                    }
                    return;
                }
                // Non-media strings of 1 to 4999 characters become text candidates, and longer or
                // empty ones are dropped. Numbers, booleans and null are never collected.
                if (s.Length > 0 && s.Length < 5000)
                    textCandidates.Add(s);
                return;
            }
            if (el.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in el.EnumerateObject())
                    CollectMediaAndText(prop.Value, prop.Name, ref imageUrlOrBase64, ref videoUrlOrBase64, ref modelUrlOrBase64, textCandidates);
                return;
            }
            if (el.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in el.EnumerateArray())
                    CollectMediaAndText(item, propertyName, ref imageUrlOrBase64, ref videoUrlOrBase64, ref modelUrlOrBase64, textCandidates);
            }
        }

        /// <summary>
        /// Linear Contains check that ignores case, so the first spelling of a value is kept and
        /// later ones differing only in letter case are dropped.
        /// </summary>
        private static void AddUnique(List<string> list, string value)
        {
            if (!list.Contains(value, StringComparer.OrdinalIgnoreCase)) list.Add(value);
        }

        /// <summary>
        /// Applies the same classification rules as CollectMediaAndText but records every match
        /// instead of the first, deduplicated through AddUnique while keeping document order.
        /// Extract and the GetAll methods use this one, while GetFirstImageBitmap and
        /// GetPrimaryMediaStrings use the first-only variant.
        /// </summary>
        private static void CollectAllMedia(
            JsonElement el,
            string? propertyName,
            List<string> imageUrls,
            List<string> videoUrls,
            List<string> modelUrls,
            List<string> textCandidates)
        {
            if (el.ValueKind == JsonValueKind.String)
            {
                var s = el.GetString() ?? "";
                if (s.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) || (s.Length > 80 && (s.StartsWith("/9j/") || s.StartsWith("iVBOR"))))
                {
                    AddUnique(imageUrls, s);
                    return;
                }
                if (s.StartsWith("data:video/", StringComparison.OrdinalIgnoreCase))
                {
                    AddUnique(videoUrls, s);
                    return;
                }
                if (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        var u = new Uri(s);
                        var ext = Path.GetExtension(u.LocalPath);
                        // A URL with a known media extension is filed by its extension alone. Key
                        // hints are consulted only for URLs with no extension or a .bin extension.
                        if (ImageExtensions.Contains(ext)) AddUnique(imageUrls, s);
                        else if (VideoExtensions.Contains(ext)) AddUnique(videoUrls, s);
                        else if (ModelExtensions.Contains(ext)) AddUnique(modelUrls, s);
                        else if ((string.IsNullOrEmpty(ext) || ext.Equals(".bin", StringComparison.OrdinalIgnoreCase))
                                 && propertyName != null && propertyName.Length > 0)
                        {
                            if (ImageKeyHints.Contains(propertyName)) AddUnique(imageUrls, s);
                            else if (VideoKeyHints.Contains(propertyName)) AddUnique(videoUrls, s);
                            else if (ModelKeyHints.Contains(propertyName)) AddUnique(modelUrls, s);
                        }
                    }
                    catch
                    {
                        // not a valid absolute URI
                    }
                    return;
                }
                if (s.Length > 0 && s.Length < 5000)
                    textCandidates.Add(s);
                return;
            }
            if (el.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in el.EnumerateObject())
                    CollectAllMedia(prop.Value, prop.Name, imageUrls, videoUrls, modelUrls, textCandidates);
                return;
            }
            if (el.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in el.EnumerateArray())
                    CollectAllMedia(item, propertyName, imageUrls, videoUrls, modelUrls, textCandidates);
            }
        }

        /// <summary>Resolve URL or base64 to a local file; returns file path or null on failure. Prefix (e.g. "image", "video") is used for the temp file name.</summary>
        private static async Task<string?> ResolveToLocalPath(string urlOrBase64, string prefix, string? outputDirectory = null)
        {
            // Files go under outputDirectory/CynezaOutput when a directory is given, otherwise
            // under a Cyneza folder in the system temp path. The folder is created on demand
            // before each write.
            var baseDir = !string.IsNullOrWhiteSpace(outputDirectory)
                ? Path.Combine(outputDirectory!, "CynezaOutput")
                : Path.Combine(Path.GetTempPath(), "Cyneza");

            // Raw base64 has no comma, so the whole string is decoded. For a data URL, everything
            // after the first comma is the payload.
            var isRawBase64 = urlOrBase64.StartsWith("/9j/") || urlOrBase64.StartsWith("iVBOR");
            if (urlOrBase64.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || isRawBase64)
            {
                var comma = urlOrBase64.IndexOf(',');
                var base64Part = comma >= 0 ? urlOrBase64.Substring(comma + 1) : urlOrBase64;
                var ext = ".bin";
                // An image takes its MIME subtype as extension when that is a known image
                // extension, e.g. "data:image/jpeg;base64,..." is saved as ".jpeg", else ".png".
                // Other "data:" types keep ".bin".
                if (urlOrBase64.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
                {
                    var end = urlOrBase64.IndexOfAny(new[] { ';', ',' });
                    // "data:image/" is 11 characters, so the subtype runs from index 11 to the
                    // first ';' or ','. For "data:image/jpeg;base64,..." the ';' is at 15, giving
                    // ".jpeg", a known extension, which is kept. "data:image/svg+xml;..." gives
                    // ".svg+xml", which is unknown, so ".png" is used.
                    var subtype = end > 11 ? "." + urlOrBase64.Substring(11, end - 11) : "";
                    ext = ImageExtensions.Contains(subtype) ? subtype : ".png";
                }
                else if (urlOrBase64.StartsWith("data:video/", StringComparison.OrdinalIgnoreCase)) ext = ".mp4";
                else if (urlOrBase64.StartsWith("/9j/")) ext = ".jpg";
                else if (urlOrBase64.StartsWith("iVBOR")) ext = ".png";
                try
                {
                    // Invalid base64 throws and returns null, as does any IO failure while
                    // creating the folder or writing the file.
                    var bytes = Convert.FromBase64String(base64Part.Trim());
                    // Names take the form prefix_8hex.ext, e.g. image_3f9a0c12.jpeg, using the
                    // first eight hex digits of a new GUID.
                    var path = Path.Combine(baseDir, prefix + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ext);
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.WriteAllBytes(path, bytes);
                    return path;
                }
                catch { return null; }
            }
            if (urlOrBase64.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || urlOrBase64.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // A non-success status throws in EnsureSuccessStatusCode, and timeouts or
                    // network errors throw from GetAsync. All of these end in the catch and return
                    // null.
                    using var resp = await Http.GetAsync(urlOrBase64).ConfigureAwait(false);
                    resp.EnsureSuccessStatusCode();
                    var bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    // The saved extension is taken from the URL path as-is, not from the response
                    // content, so an extensionless URL is saved as .bin even when it holds an
                    // image.
                    var ext = Path.GetExtension(new Uri(urlOrBase64).LocalPath);
                    if (string.IsNullOrEmpty(ext)) ext = ".bin";
                    var path = Path.Combine(baseDir, prefix + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ext);
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.WriteAllBytes(path, bytes);
                    return path;
                }
                catch { return null; }
            }
            // Strings that are neither data/base64 nor http(s), such as local file paths, are not
            // copied and yield null.
            return null;
        }

        /// <summary>
        /// Decode many image formats (including PPM/NetPBM, TGA, WebP, etc.) via ImageSharp, then GDI-compatible PNG bytes.
        /// </summary>
        private static Bitmap? TryBitmapFromImageSharpToPng(byte[] bytes)
        {
            try
            {
                // Image.Load detects the format from the bytes, and re-encoding to PNG gives GDI+
                // a format it reads, so formats such as WebP or TGA can reach a System.Drawing
                // Bitmap. The ImageSharp image is disposed on return, and the Bitmap depends only
                // on the PNG stream.
                using var img = Image.Load(bytes);
                // pngMs is not disposed: GDI+ reads the Bitmap's stream for as long as the Bitmap
                // lives.
                var pngMs = new MemoryStream();
                img.Save(pngMs, new PngEncoder());
                pngMs.Position = 0;
                return new Bitmap(pngMs);
            }
            catch
            {
                return null;
            }
        }

        private static Bitmap? BitmapFromImageBytes(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return null;
            // ImageSharp is tried first. The direct GDI+ load runs only when ImageSharp cannot
            // decode the bytes, covering input that GDI+ accepts but ImageSharp rejects.
            var fromSharp = TryBitmapFromImageSharpToPng(bytes);
            if (fromSharp != null) return fromSharp;
            try
            {
                // Left open for the Bitmap's lifetime, as above.
                var ms = new MemoryStream(bytes, 0, bytes.Length, writable: false);
                return new Bitmap(ms);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Load a Bitmap from URL (download) or base64 (decode) without writing to disk.
        /// </summary>
        private static Bitmap? BitmapFromUrlOrBase64(string urlOrBase64)
        {
            if (string.IsNullOrEmpty(urlOrBase64)) return null;

            if (urlOrBase64.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                || urlOrBase64.StartsWith("/9j/") || urlOrBase64.StartsWith("iVBOR"))
            {
                // Any data: URL is decoded here, including video ones. Their bytes then fail image
                // decoding and the result is null.
                var comma = urlOrBase64.IndexOf(',');
                var base64Part = comma >= 0 ? urlOrBase64.Substring(comma + 1) : urlOrBase64;
                try
                {
                    var bytes = Convert.FromBase64String(base64Part.Trim());
                    return BitmapFromImageBytes(bytes);
                }
                catch { return null; }
            }
            if (urlOrBase64.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || urlOrBase64.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // GetByteArrayAsync throws on a non-success status. Task.Run plus GetResult
                    // blocks until the download completes, and the shared client's 120-second
                    // timeout bounds the wait.
                    var bytes = Task.Run(() => Http.GetByteArrayAsync(urlOrBase64)).GetAwaiter().GetResult();
                    return BitmapFromImageBytes(bytes);
                }
                catch { return null; }
            }
            return null;
        }

        /// <summary>Decode raw image bytes (e.g. PNG) for Grasshopper preview onto a canvas without writing to disk.</summary>
        public static Bitmap? DecodeRasterBytesToBitmap(byte[] bytes)
        {
            // Null or empty input returns null without attempting a decode. The returned Bitmap
            // keeps its backing stream and is the caller's to dispose.
            if (bytes == null || bytes.Length == 0) return null;
            return BitmapFromImageBytes(bytes);
        }
    }
}
