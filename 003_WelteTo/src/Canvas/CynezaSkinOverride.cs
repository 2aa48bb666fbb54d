/*
 * Temporarily replaces Grasshopper's global standard and selected component palettes with fixed
 * dark colours, then puts the saved ones back once the current message has been handled. The saved
 * fields also act as the "already applied" flag: while they are set, repeated calls neither
 * overwrite them nor save the overridden palettes. _restoreScheduled keeps at most one pending
 * restore, so many calls during one paint post a single Restore.
 */
using Grasshopper.GUI.Canvas;
using GH_Skin = Grasshopper.GUI.Canvas.GH_Skin;

namespace WelteTo.Canvas;

/// <summary>
/// Swaps GH_Skin.palette_normal_standard/palette_normal_selected to Cyneza brand colors
/// for one render pass, then restores them on the next message-loop iteration via BeginInvoke.
/// </summary>
internal static class CynezaSkinOverride
{
    private static readonly System.Drawing.Color CynezaFill = System.Drawing.Color.FromArgb(255, 50, 50, 50);
    private static readonly System.Drawing.Color CynezaEdge = System.Drawing.Color.FromArgb(180, 80, 84, 92);
    private static readonly System.Drawing.Color CynezaText = System.Drawing.Color.FromArgb(255, 200, 200, 205);
    private static readonly System.Drawing.Color CynezaSelectedFill = System.Drawing.Color.FromArgb(255, 60, 30, 55);

    private static GH_PaletteStyle? _savedStandard;
    private static GH_PaletteStyle? _savedSelected;
    private static bool _restoreScheduled;

    public static void ApplyAndScheduleRestore(GH_Canvas? canvas)
    {
        // A null or disposed canvas offers nowhere to post the restore, so nothing is swapped.
        if (canvas == null || canvas.IsDisposed) return;

        if (_savedStandard == null)
        {
            _savedStandard = GH_Skin.palette_normal_standard;
            _savedSelected = GH_Skin.palette_normal_selected;
            GH_Skin.palette_normal_standard = new GH_PaletteStyle(CynezaFill, CynezaEdge, CynezaText);
            GH_Skin.palette_normal_selected = new GH_PaletteStyle(CynezaSelectedFill, CynezaEdge, CynezaText);
        }

        if (!_restoreScheduled)
        {
            _restoreScheduled = true;
            // Posted to the WinForms message queue — fires after the current paint message completes.
            canvas.BeginInvoke((System.Action)Restore);
        }
    }

    private static void Restore()
    {
        if (_savedStandard != null)
        {
            GH_Skin.palette_normal_standard = _savedStandard;
            // _savedSelected is always set together with _savedStandard, so it is non-null here.
            GH_Skin.palette_normal_selected = _savedSelected!;
            _savedStandard  = null;
            _savedSelected  = null;
        }
        _restoreScheduled = false;
    }
}
