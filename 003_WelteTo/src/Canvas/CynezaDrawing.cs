/*
 * Holds the shared drawing constants for the canvas UI: corner radii and offsets, fonts, colors,
 * pens and brushes, plus a helper that builds a rounded-rectangle outline. Every member is static,
 * so all renderers that read them share the same Font, Pen and Brush instances, created once when
 * the class is first used.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Canvas.Interaction;

namespace WelteTo.Canvas
{
    public static class CynezaDrawing
    {
        /// <summary>
        /// Passing 8 as r to CreateRoundedPath gives corner arcs 16 units across, unless the box is
        /// smaller than that.
        /// </summary>
        public const float CardRadius = 8f;
        public const float MediaPreviewCornerRadius = 8f;
        public const float ShadowOffset = 5f;
        public const float DrawerFieldRadius = 6f;

        /// <summary>
        /// Builds one closed figure from four quarter arcs joined by straight edges. The caller
        /// owns the returned GraphicsPath and should dispose it.
        /// </summary>
        public static GraphicsPath CreateRoundedPath(float x, float y, float w, float h, float r)
        {
            var gp = new GraphicsPath();
            // The arc diameter is capped by the height and then by the width, so a short box
            // becomes pill-shaped: w=100, h=10, r=8 gives d=16, clamped to 10, which leaves
            // semicircular ends.
            float d = r * 2;
            if (d > h) d = h; if (d > w) d = w;
            gp.StartFigure();
            // The arcs run clockwise from the top-left corner, starting at 180 degrees and
            // sweeping 90 each. GraphicsPath joins consecutive arcs with straight lines, so this
            // order produces the four edges.
            gp.AddArc(x, y, d, d, 180, 90);
            gp.AddArc(x + w - d, y, d, d, 270, 90);
            gp.AddArc(x + w - d, y + h - d, d, d, 0, 90);
            gp.AddArc(x, y + h - d, d, d, 90, 90);
            gp.CloseFigure();
            return gp;
        }

        /// <summary>
        /// These are shared instances, so a renderer that disposed one of these fonts, pens or
        /// brushes would break every later draw that uses it.
        /// </summary>
        public static readonly Font TitleFont = new Font("Inter", 5, FontStyle.Bold);
        public static readonly Font ParamFont = new Font("Inter", 3.2f);
        public static readonly Color CardBg = Color.FromArgb(255, 50, 50, 50);
        public static readonly Pen CardBorder = new Pen(Color.FromArgb(180, 80, 84, 92), 1);
        public static readonly Brush TitleBrush = new SolidBrush(Color.FromArgb(255, 156, 163, 175));
        public static readonly Brush ParamBrush = new SolidBrush(Color.FromArgb(255, 140, 140, 140));
        public static readonly Color HandleBg = Color.FromArgb(51, 38, 50, 63);
        public static readonly Color BrandPrimary = Color.FromArgb(255, 255, 0, 114);
        public static readonly Color ParamLinkArrowColor = Color.FromArgb(255, 220, 100, 150);
        public static readonly Color LoadingAgentColor = Color.White;
        public static readonly Color IconStroke = Color.FromArgb(255, 70, 72, 78);
        public static readonly Color UnifiedBarBorder = Color.FromArgb(102, 75, 85, 99);
        public static readonly Color ErrorAccent = Color.FromArgb(255, 126, 29, 29);
        public static readonly Color WarningAccent = Color.FromArgb(255, 180, 130, 30);
        public static readonly Color ShadowColor = Color.FromArgb(50, 0, 0, 0);
        public static readonly Color DrawerFieldBg = Color.FromArgb(255, 30, 32, 34);
        public static readonly Font DrawerLabelFont = new Font("Inter", 3.5f);
        public static readonly Font DrawerValueFont = new Font("Inter", 4f);
        public static readonly Brush DrawerLabelBrush = new SolidBrush(Color.FromArgb(200, 110, 110, 115));
        public static readonly Brush DrawerValueBrush = new SolidBrush(Color.FromArgb(255, 190, 190, 190));
        /// <summary>
        /// ButtonBg has the same ARGB value as BrandPrimary and LogoutBrush's color, so changing
        /// that color means editing each of them.
        /// </summary>
        public static readonly Color ButtonBg = Color.FromArgb(255, 255, 0, 114);
        public static readonly Color ButtonBgHover = Color.FromArgb(255, 220, 0, 98);
        public static readonly Color ButtonBgDisabled = Color.FromArgb(255, 80, 80, 80);
        public static readonly Brush ButtonTextBrush = new SolidBrush(Color.White);
        public static readonly Font ButtonFont = new Font("Inter", 3.8f, FontStyle.Bold);
        public static readonly Color WorkflowItemBg = Color.FromArgb(255, 35, 37, 40);
        public static readonly Color WorkflowItemSelectedBg = Color.FromArgb(255, 50, 20, 45);
        public static readonly Brush WorkflowItemBrush = new SolidBrush(Color.FromArgb(255, 180, 180, 180));
        public static readonly Brush WorkflowItemSelectedBrush = new SolidBrush(Color.FromArgb(255, 255, 130, 190));
        public static readonly Font WorkflowItemFont = new Font("Inter", 3.5f);
        public static readonly Font StatusFont = new Font("Inter", 3.5f);
        public static readonly Brush StatusBrush = new SolidBrush(Color.FromArgb(200, 140, 220, 160));
        public static readonly Brush LogoutBrush = new SolidBrush(Color.FromArgb(255, 255, 0, 114));
        public static readonly Brush ErrorTextBrush = new SolidBrush(Color.FromArgb(255, 220, 80, 80));
        public static readonly Font PanelBodyFont = new Font("Inter", 4f);
        public static readonly Brush PanelBodyBrush = new SolidBrush(Color.FromArgb(255, 200, 200, 205));
    }
}
