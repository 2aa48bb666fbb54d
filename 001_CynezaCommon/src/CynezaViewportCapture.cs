using System.Drawing;
using System.Drawing.Imaging;
using Rhino;
using Rhino.Display;

namespace Cyneza.Common;

/// <summary>
/// Viewport capture utility.
/// Captures Rhino viewport(s) as base64-encoded JPEG strings.
///
/// Supports:
/// - Single viewport by name: "Perspective"
/// - All viewports: "all"
/// - No capture: "none"
/// - Multiple viewports: "Front,Right" (comma-separated)
/// </summary>
public static class CynezaViewportCapture
{
    private const int DefaultWidth = 1024;
    private const int DefaultHeight = 768;
    private const long JpegQuality = 80;

    /// <summary>
    /// Captures one or more viewports.
    /// viewportName: "all", "Perspective", "Front,Right" (comma-separated), or null/"" for active viewport.
    /// Returns a list of (viewportName, base64Jpeg) pairs.
    /// </summary>
    public static List<(string Name, string Base64)> CaptureViewports(
        string? viewportName = null, int width = DefaultWidth, int height = DefaultHeight)
    {
        // An empty list is returned when there is no active document, for "none", and when no
        // requested view matches or captures.
        var results = new List<(string, string)>();
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return results;

        // Null and whitespace-only input both collapse to an empty name and select the active
        // viewport.
        var name = (viewportName ?? "").Trim();

        // "none" - skip capture
        if (name.Equals("none", StringComparison.OrdinalIgnoreCase))
            return results;

        // "all" - capture every viewport
        if (name.Equals("all", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var view in doc.Views)
            {
                var base64 = CaptureView(view, width, height);
                // Each entry is named after the view's active viewport, so the names match those
                // accepted by the comma-separated form.
                if (base64 != null) results.Add((view.ActiveViewport.Name, base64));
            }
            return results;
        }

        // Empty/null - capture active viewport
        if (string.IsNullOrEmpty(name))
        {
            var activeView = doc.Views.ActiveView;
            if (activeView != null)
            {
                var base64 = CaptureView(activeView, width, height);
                if (base64 != null) results.Add((activeView.ActiveViewport.Name, base64));
            }
            return results;
        }

        // Comma-separated list - capture specified viewports
        var names = name.Split(',')
            .Select(s => s.Trim())
            .Where(s => s.Length > 0);

        // Unknown names are skipped silently, and a name listed twice is captured twice.
        foreach (var viewName in names)
        {
            var view = FindViewByName(doc, viewName);
            if (view != null)
            {
                var base64 = CaptureView(view, width, height);
                if (base64 != null) results.Add((view.ActiveViewport.Name, base64));
            }
        }
        return results;
    }

    /// <summary>
    /// Single-viewport capture; returns the first captured image or null.
    /// </summary>
    public static string? CaptureActiveViewportBase64(
        string? viewportName = null, int width = DefaultWidth, int height = DefaultHeight)
    {
        var results = CaptureViewports(viewportName, width, height);
        // Only the first capture is kept; with "all" that is whichever view the document lists
        // first.
        return results.Count > 0 ? results[0].Base64 : null;
    }

    /// <summary>Find a viewport by its display name (case-insensitive).</summary>
    private static RhinoView? FindViewByName(RhinoDoc doc, string name)
    {
        foreach (var view in doc.Views)
        {
            // The first view whose viewport name matches wins if two views share a name.
            if (view.ActiveViewport.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                return view;
        }
        return null;
    }

    /// <summary>Capture a viewport to a base64-encoded JPEG string.</summary>
    private static string? CaptureView(RhinoView view, int width, int height)
    {
        // The requested size is passed straight through; callers get the defaults of 1024 by 768
        // unless they override them.
        using var bitmap = view.CaptureToBitmap(new System.Drawing.Size(width, height));
        // A null bitmap means the view could not be captured; callers skip that view rather than
        // failing the whole request.
        if (bitmap == null) return null;

        using var ms = new MemoryStream();

        // Use JPEG encoding for a smaller payload
        var jpegCodec = GetJpegEncoder();
        // Without the registered JPEG encoder the quality setting cannot be applied, so the
        // format's default quality is used instead.
        if (jpegCodec != null)
        {
            using var encoderParams = new EncoderParameters(1);
            encoderParams.Param[0] = new EncoderParameter(Encoder.Quality, JpegQuality);
            bitmap.Save(ms, jpegCodec, encoderParams);
        }
        else
        {
            bitmap.Save(ms, ImageFormat.Jpeg);
        }

        // Base64 grows the payload by a third: a 90,000 byte JPEG becomes a 120,000 character
        // string.
        return Convert.ToBase64String(ms.ToArray());
    }

    private static ImageCodecInfo? GetJpegEncoder()
    {
        foreach (var codec in ImageCodecInfo.GetImageEncoders())
        {
            // The MIME type is compared exactly, so a differently cased entry would not match.
            if (codec.MimeType == "image/jpeg")
                return codec;
        }
        return null;
    }
}
