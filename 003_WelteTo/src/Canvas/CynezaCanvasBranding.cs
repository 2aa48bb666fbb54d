using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace WelteTo.Canvas
{
    /// <summary>
    /// Grasshopper canvas chrome for Cyneza: app mark in the top-left and the Y position
    /// of the update hint relative to it.
    /// </summary>
    internal static class CynezaCanvasBranding
    {
        /// <summary>
        /// Component GUID of the Cyneza workflow object.
        /// Presence of this exact component signifies an existing Cyneza workspace.
        /// </summary>
        private static readonly Guid CynezaWorkflowTypeGuid =
            new("d4e5f6a7-b8c9-0123-def0-456789abcdef");

        private const string CynezaInstanceGuidPrefix = "a1b2c3d4-";

        private static readonly Bitmap? WorkspaceBadge = TryLoadWorkspaceBadge();

        private const float BadgeTargetHeightPx = 72f;

        private const float CornerMarginPx = 10f;

        /// <summary>Y of the text block below the badge.</summary>
        internal static float StackedCornerTextY => UpdateHintBelowBadgeY;

        /// <summary>Update pill row Y — badge occupies top-left while a Cyneza object exists (their attributes paint it).</summary>
        internal static float GetUpdateHintY(GH_Canvas canvas) =>
            DocumentContainsCynezaObjects(ResolveDocument(canvas))
                ? UpdateHintBelowBadgeY
                : CornerMarginPx;

        private static Bitmap? TryLoadWorkspaceBadge()
        {
            try
            {
                var asm = typeof(CynezaCanvasBranding).Assembly;
                // Matches by suffix so the root namespace or folder prefix in the resource name
                // does not matter; if several names match, the first is used.
                string? name = asm.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith("CynezaWorkspaceBadge.png", StringComparison.OrdinalIgnoreCase));
                if (name is null)
                    return null;
                using Stream? stream = asm.GetManifestResourceStream(name);
                if (stream is null)
                    return null;
                // Copies the resource into a memory stream the Bitmap owns, because the resource
                // stream is disposed at the end of this method; the copy stays open, as GDI+ reads it
                // for as long as the Bitmap lives.
                var ms = new MemoryStream();
                stream.CopyTo(ms);
                ms.Position = 0;
                return new Bitmap(ms);
            }
            catch
            {
                // A missing or unreadable image leaves the badge null, and painting then skips it.
                return null;
            }
        }

        /// <summary>
        /// 86 = 10 px margin + 72 px badge + 4 px gap, so the update hint row starts just under the
        /// badge.
        /// </summary>
        private static readonly float UpdateHintBelowBadgeY = 86f;

        internal static bool DocumentContainsCynezaObjects(GH_Document? doc)
        {
            if (doc is null)
                return false;

            // The first match returns, so a large document stops scanning early; an empty document
            // gives false.
            foreach (var obj in doc.Objects)
            {
                string? ns = obj.GetType().Namespace;
                // Matches only these two exact namespaces, not their sub-namespaces.
                if (string.Equals(ns, "WelteTo.Components", StringComparison.Ordinal)
                    || string.Equals(ns, "WelteTo.Types", StringComparison.Ordinal))
                    return true;

                Guid componentGuid = obj.ComponentGuid;
                if (componentGuid == CynezaWorkflowTypeGuid)
                    return true;

                // Any component GUID whose "D" form starts with this prefix counts, matched with
                // case-sensitive ordinal comparison against the lowercase hex that "D" produces.
                if (componentGuid.ToString("D").StartsWith(CynezaInstanceGuidPrefix, StringComparison.Ordinal))
                    return true;
            }

            return false;
        }

        private static GH_Document? ResolveDocument(GH_Canvas canvas) => canvas.Document;

        /// <summary>
        /// Returns the active Grasshopper canvas, or null when there is none or it has been disposed.
        /// </summary>
        internal static GH_Canvas? ResolvePrimaryGrasshopperCanvas()
        {
            var active = Instances.ActiveCanvas;
            // A disposed canvas counts the same as no canvas.
            return active is { IsDisposed: false } ? active : null;
        }

        /// <summary>
        /// Paints the Cyneza mark directly on the canvas graphics during Grasshopper's draw cycle. The transform is reset first
        /// so the mark is anchored in window pixels, then the viewport projection is applied again.
        /// </summary>
        internal static void PaintDuringGhRender(GH_Canvas canvas)
        {
            Bitmap? badge = WorkspaceBadge;
            if (badge is null)
                return;

            Graphics g = canvas.Graphics;
            try
            {
                // Clearing the transform anchors the badge in window pixels, so panning and
                // zooming never move or scale it.
                g.ResetTransform();
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.CompositingQuality = CompositingQuality.HighQuality;

                // Scales to a fixed 72 px height and keeps the aspect ratio; a 200x144 image is
                // drawn 100x72.
                float scale = BadgeTargetHeightPx / badge.Height;
                float w = badge.Width * scale;
                float h = BadgeTargetHeightPx;
                float x = CornerMarginPx;
                float y = CornerMarginPx;

                g.DrawImage(badge, x, y, w, h);
            }
            catch
            {
                // Branding is best-effort; avoid interfering with canvas painting if graphics state fails.
            }
            finally
            {
                // Restores the viewport projection that was cleared above, also when drawing failed,
                // so everything Grasshopper draws after the badge is again in canvas coordinates
                // rather than window pixels.
                canvas.Viewport.ApplyProjection(g);
            }
        }

        /// <summary>No-op.</summary>
        internal static void Register()
        {
        }
    }
}
