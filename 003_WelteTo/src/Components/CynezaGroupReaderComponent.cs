/*
 * Serializes the objects inside a named Grasshopper group to indented JSON, then compares an
 * edited JSON fed back on Changes against that snapshot and holds the resulting diff for accept or
 * reject. SolveInstance drives everything: a false-to-true edge on Run, or a re-read forced after
 * Accept, calls ReadGroupGraph, which finds the group and has BuildGroupJson assemble nested
 * dictionaries of components, parameters, special inputs and connections. The JSON is stored as
 * the baseline snapshot, and a new Changes string is diffed against it through GraphDiff, entering
 * review mode when the diff has changes. AcceptChanges applies the diff to the document and
 * schedules a re-read so the snapshot matches the edited document, while RejectChanges only drops
 * the pending diff.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Cyneza.Common;
using WelteTo.Canvas;

namespace WelteTo.Components;

public class CynezaGroupReaderComponent : GH_Component
{
    /// <summary>
    /// Run value seen at the previous solve, so a read happens only on a false-to-true edge and not
    /// on every solve while Run stays true.
    /// </summary>
    private bool _runWasTrue;
    /// <summary>
    /// Baseline JSON that Changes is diffed against and that output 0 reports; null after a failed
    /// read, which disables diffing until a read succeeds.
    /// </summary>
    private string? _originalSnapshot;
    /// <summary>
    /// Changes text already diffed, so the same text is not recomputed on each solve and does not
    /// reopen review after a Reject.
    /// </summary>
    private string? _lastProcessedChanges;
    /// <summary>
    /// Diff awaiting review; IsInReviewMode needs both the flag and a diff that has changes.
    /// </summary>
    private GraphDiff? _pendingDiff;
    private bool _reviewMode;
    private bool _changesApplied;
    /// <summary>
    /// Set by AcceptChanges and consumed only by a solve whose group name is not blank; otherwise
    /// it stays pending.
    /// </summary>
    private bool _forceReread;
    /// <summary>
    /// Icon bitmap shared by all instances and built once on first request.
    /// </summary>
    private static Bitmap? _icon;

    internal bool IsInReviewMode => _reviewMode && _pendingDiff is { HasChanges: true };
    internal GraphDiff? PendingDiff => _pendingDiff;

    public CynezaGroupReaderComponent()
        : base("Cyneza Graph", "VGraph",
               "Extracts the full graph (components, inputs, outputs, connections, values) " +
               "of all objects inside a named Grasshopper group as JSON. " +
               "Wire a modified JSON back to Changes to see a diff and accept/reject.",
               "Cyneza", "Utils")
    {
    }

    public override void CreateAttributes()
    {
        Attributes = new CynezaComponentAttributes(this);
    }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddTextParameter("Group", "G",
            "Name (NickName) of the group to read",
            GH_ParamAccess.item);
        pManager.AddBooleanParameter("Run", "Run",
            "Set to True to extract the group structure",
            GH_ParamAccess.item, false);
        pManager.AddTextParameter("Changes", "Ch",
            "Modified graph JSON from AI. When provided, a diff is computed and shown for review.",
            GH_ParamAccess.item, "");
        pManager[2].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddTextParameter("JSON", "JSON",
            "Full group structure as JSON",
            GH_ParamAccess.item);
        pManager.AddBooleanParameter("Applied", "A",
            "True after changes have been accepted and applied",
            GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        string groupName = "";
        bool run = false;
        string changes = "";

        DA.GetData(0, ref groupName);
        DA.GetData(1, ref run);
        DA.GetData(2, ref changes);

        // For Run values false, true, true over three solves, only the second solve reads the
        // group.
        bool shouldRead = run && !_runWasTrue;
        _runWasTrue = run;
        // A read that Run starts clears Applied; the re-read that Accept forces keeps it.
        if (shouldRead)
            _changesApplied = false;

        // After Accept, re-read the group so the snapshot reflects the new state
        if (_forceReread && !string.IsNullOrWhiteSpace(groupName))
        {
            // Stays set when the name is blank, so the re-read waits for a solve that has a group
            // name.
            _forceReread = false;
            shouldRead = true;
        }

        if (shouldRead)
        {
            _reviewMode = false;
            _pendingDiff = null;
            _lastProcessedChanges = null;

            // A null result (no document, blank name, group not found) becomes the snapshot and an
            // empty output.
            var json = ReadGroupGraph(groupName.Trim());
            _originalSnapshot = json;
            DA.SetData(0, json ?? "");
            DA.SetData(1, _changesApplied);
            Attributes?.ExpireLayout();
            // Returning here leaves any Changes text to a later solve; clearing
            // _lastProcessedChanges above makes it count as new there.
            return;
        }

        // Process Changes input when it differs from what we last saw
        if (!string.IsNullOrWhiteSpace(changes)
            && !string.IsNullOrWhiteSpace(_originalSnapshot)
            && changes != _lastProcessedChanges
            && !_reviewMode)
        {
            // While a review is open, new Changes text is not recorded here, so it is diffed on a
            // later solve once Accept or Reject ends the review.
            _lastProcessedChanges = changes;
            _pendingDiff = GraphDiff.Compute(_originalSnapshot, changes);
            // A diff with no changes does not enter review, but its text stays recorded and is not
            // diffed again.
            _reviewMode = _pendingDiff.HasChanges;
            _changesApplied = false;

            Attributes?.ExpireLayout();
            Instances.ActiveCanvas?.Refresh();
        }

        // Output 0 always carries the stored snapshot, never the Changes text.
        DA.SetData(0, _originalSnapshot ?? "");
        DA.SetData(1, _changesApplied);
    }

    // ═══════════════════════════════════════════════
    #region Diff Review (Accept / Reject)
    // ═══════════════════════════════════════════════

    internal void AcceptChanges()
    {
        // Accept does nothing unless a diff is pending and review mode is on.
        if (_pendingDiff == null || !_reviewMode)
            return;

        var doc = OnPingDocument();
        if (doc == null)
            return;

        // The group name comes from the input's collected data through GroupName, untrimmed,
        // unlike the trimmed name used for reading.
        _pendingDiff.Apply(doc, GroupName);

        _reviewMode = false;
        _pendingDiff = null;
        _changesApplied = true;

        // Force full re-read on the next solve so the snapshot
        // reflects the actual document state after the mutations.
        _forceReread = true;
        // The forced solve usually sees Run unchanged, so the _forceReread path performs the read
        // and Applied stays true, since only a Run-started read clears it.
        ExpireSolution(recompute: true);
    }

    internal void RejectChanges()
    {
        // _lastProcessedChanges is kept, so only different Changes text starts a new review; no
        // solve is scheduled, so the Applied output keeps its old value until the next solve.
        _reviewMode = false;
        _pendingDiff = null;
        _changesApplied = false;

        Attributes?.ExpireLayout();
        Instances.ActiveCanvas?.Refresh();
    }

    internal string GroupName
    {
        get
        {
            // Returns an empty string when nothing has been collected or the first collected item
            // is not a GH_String.
            if (Params.Input.Count > 0 && Params.Input[0].VolatileDataCount > 0)
            {
                if (Params.Input[0].VolatileData.AllData(true).FirstOrDefault()
                    is GH_String s)
                    return s.Value ?? "";
            }
            return "";
        }
    }

    #endregion

    // ═══════════════════════════════════════════════
    #region Read Group
    // ═══════════════════════════════════════════════

    private string? ReadGroupGraph(string groupName)
    {
        var doc = OnPingDocument();
        if (doc == null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No document available.");
            return null;
        }

        if (string.IsNullOrWhiteSpace(groupName))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Group name is empty.");
            return null;
        }

        // Matching is case-insensitive on NickName; when several groups match, the first in
        // document order is used.
        var group = doc.Objects.OfType<GH_Group>()
            .FirstOrDefault(g => string.Equals(
                g.NickName, groupName, StringComparison.OrdinalIgnoreCase));

        if (group == null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                $"Group \"{groupName}\" not found.");
            return null;
        }

        // The id set filters members here and later marks each connection end as inGroup.
        var memberIds = new HashSet<Guid>(group.ObjectIDs);
        // Members come out in document object order, not the group's own ordering.
        var members = doc.Objects
            .Where(o => memberIds.Contains(o.InstanceGuid))
            .ToList();

        var result = BuildGroupJson(group, members, memberIds);
        var options = new JsonSerializerOptions { WriteIndented = true };
        return JsonSerializer.Serialize(result, options);
    }

    private static Dictionary<string, object?> BuildGroupJson(
        GH_Group group,
        List<IGH_DocumentObject> members,
        HashSet<Guid> memberIds)
    {
        var result = new Dictionary<string, object?>
        {
            ["groupName"] = group.NickName,
            ["groupId"] = group.InstanceGuid.ToString()
        };

        var componentsList = new List<Dictionary<string, object?>>();
        foreach (var obj in members)
        {
            // A group inside the group gets no component entry.
            if (obj is GH_Group) continue;

            var comp = new Dictionary<string, object?>
            {
                ["name"] = obj.Name,
                ["nickName"] = obj.NickName,
                ["type"] = obj.GetType().Name,
                ["id"] = obj.InstanceGuid.ToString(),
                ["position"] = obj.Attributes is { } a
                    ? new Dictionary<string, object?>
                    {
                        ["x"] = Math.Round(a.Pivot.X, 1),
                        ["y"] = Math.Round(a.Pivot.Y, 1)
                    }
                    : null
            };

            // Components carry their category and input and output lists; other parameter objects
            // get kind "parameter" with their value and links in both directions.
            if (obj is IGH_Component gc)
            {
                comp["category"] = gc.Category;
                comp["subcategory"] = gc.SubCategory;
                comp["inputs"] = BuildParams(gc.Params.Input, memberIds);
                comp["outputs"] = BuildParams(gc.Params.Output, memberIds);
            }
            else if (obj is IGH_Param param)
            {
                comp["kind"] = "parameter";
                comp["value"] = ExtractParamValue(param);
                comp["sources"] = BuildConnectionList(param.Sources, memberIds);
                comp["recipients"] = BuildConnectionList(param.Recipients, memberIds);
            }

            // ── Special: Number Slider ──
            if (obj is GH_NumberSlider slider)
            {
                comp["kind"] = "slider";
                comp["value"] = (double)slider.CurrentValue;
                comp["min"] = (double)slider.Slider.Minimum;
                comp["max"] = (double)slider.Slider.Maximum;
                comp["decimals"] = slider.Slider.DecimalPlaces;
            }
            // ── Special: Panel ──
            else if (obj is GH_Panel panel)
            {
                comp["kind"] = "panel";
                comp["value"] = panel.UserText;
            }
            // ── Special: Boolean Toggle ──
            else if (obj is GH_BooleanToggle toggle)
            {
                comp["kind"] = "toggle";
                comp["value"] = toggle.Value;
            }
            // ── Special: Value List ──
            else if (obj is GH_ValueList valueList)
            {
                comp["kind"] = "valueList";
                var items = new List<Dictionary<string, object?>>();
                foreach (var vi in valueList.ListItems)
                {
                    items.Add(new Dictionary<string, object?>
                    {
                        ["name"] = vi.Name,
                        ["value"] = vi.Expression,
                        ["selected"] = vi.Selected
                    });
                }
                comp["items"] = items;
            }

            componentsList.Add(comp);
        }

        result["components"] = componentsList;

        // Only wires into component inputs are listed; links between standalone parameter objects
        // appear only in their sources and recipients lists. Sources outside the group are kept
        // with inGroup false.
        var connectionsList = new List<Dictionary<string, object?>>();
        foreach (var obj in members)
        {
            if (obj is not IGH_Component gc) continue;

            foreach (var inputParam in gc.Params.Input)
            {
                foreach (var source in inputParam.Sources)
                {
                    // The top-level owner turns a component's output parameter into the component
                    // itself; a missing owner gives a null id and inGroup false.
                    var sourceOwner = source.Attributes?.GetTopLevel?.DocObject;
                    connectionsList.Add(new Dictionary<string, object?>
                    {
                        ["from"] = new Dictionary<string, object?>
                        {
                            ["componentId"] = sourceOwner?.InstanceGuid.ToString(),
                            ["componentName"] = sourceOwner?.NickName ?? sourceOwner?.Name,
                            ["param"] = source.Name,
                            ["inGroup"] = sourceOwner != null && memberIds.Contains(sourceOwner.InstanceGuid)
                        },
                        ["to"] = new Dictionary<string, object?>
                        {
                            ["componentId"] = gc.InstanceGuid.ToString(),
                            ["componentName"] = gc.NickName ?? gc.Name,
                            ["param"] = inputParam.Name,
                            ["inGroup"] = true
                        }
                    });
                }
            }
        }

        result["connections"] = connectionsList;

        return result;
    }

    private static List<Dictionary<string, object?>> BuildParams(
        List<IGH_Param> parameters, HashSet<Guid> memberIds)
    {
        var list = new List<Dictionary<string, object?>>();
        foreach (var p in parameters)
        {
            // Recipients are given only as a count here, while sources are listed in full.
            list.Add(new Dictionary<string, object?>
            {
                ["name"] = p.Name,
                ["nickName"] = p.NickName,
                ["type"] = p.TypeName,
                ["access"] = p.Access.ToString(),
                ["value"] = ExtractParamValue(p),
                ["sourceCount"] = p.SourceCount,
                ["sources"] = BuildConnectionList(p.Sources, memberIds),
                ["recipientCount"] = p.Recipients.Count
            });
        }
        return list;
    }

    private static List<Dictionary<string, object?>> BuildConnectionList(
        IList<IGH_Param> connected, HashSet<Guid> memberIds)
    {
        var list = new List<Dictionary<string, object?>>();
        foreach (var c in connected)
        {
            // Same owner resolution as the connections list: top-level document object, or null
            // fields when none is found.
            var owner = c.Attributes?.GetTopLevel?.DocObject;
            list.Add(new Dictionary<string, object?>
            {
                ["componentId"] = owner?.InstanceGuid.ToString(),
                ["componentName"] = owner?.NickName ?? owner?.Name,
                ["param"] = c.Name,
                ["inGroup"] = owner != null && memberIds.Contains(owner.InstanceGuid)
            });
        }
        return list;
    }

    // ── Extract runtime values from a Grasshopper parameter ──
    private static object? ExtractParamValue(IGH_Param param)
    {
        var data = param.VolatileData;
        if (data == null || data.IsEmpty)
            return null;

        // The count can still be zero because AllData(true) skips null items.
        var goos = data.AllData(true).ToList();
        if (goos.Count == 0) return null;
        // The JSON shape varies with count: one number 5 gives 5, two numbers 5 and 6 give [5, 6].
        if (goos.Count == 1) return GooToObject(goos[0]);
        return goos.Select(GooToObject).ToList();
    }

    private static object? GooToObject(IGH_Goo? goo)
    {
        if (goo is null) return null;

        if (goo is GH_Boolean b) return b.Value;
        if (goo is GH_Number n) return n.Value;
        if (goo is GH_Integer i) return i.Value;
        if (goo is GH_String s) return s.Value;
        // Geometry-like values become compact invariant-culture text with G6 formatting. For
        // example, a point (1.23456789, 0, 2) is written as "(1.23457,0,2)".
        if (goo is GH_Point pt) return FormattableString.Invariant($"({pt.Value.X:G6},{pt.Value.Y:G6},{pt.Value.Z:G6})");
        if (goo is GH_Vector v) return FormattableString.Invariant($"({v.Value.X:G6},{v.Value.Y:G6},{v.Value.Z:G6})");
        // Colour is written as RGBA hex, e.g. red 255, green 0, blue 0, alpha 255 gives
        // "#FF0000FF".
        if (goo is GH_Colour c) return $"#{c.Value.R:X2}{c.Value.G:X2}{c.Value.B:X2}{c.Value.A:X2}";
        if (goo is GH_Interval iv) return FormattableString.Invariant($"[{iv.Value.Min:G6},{iv.Value.Max:G6}]");

        // Any other goo type falls back to its own ToString text.
        return goo.ToString();
    }

    #endregion

    // ═══════════════════════════════════════════════
    #region Icon
    // ═══════════════════════════════════════════════

    protected override Bitmap Icon => _icon ?? (_icon = CreateIcon());

    /// <summary>
    /// Cyneza component icon: outlined rectangle with three offset
    /// horizontal lines inside.
    /// </summary>
    private static Bitmap CreateIcon()
    {
        // The bitmap is cached in _icon and not disposed here.
        var bmp = new Bitmap(24, 24);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(System.Drawing.Color.Transparent);
        using var pen = new Pen(CynezaDrawing.IconStroke, 1.4f)
        {
            LineJoin = System.Drawing.Drawing2D.LineJoin.Round
        };

        // Rectangle frame (3,5) to (21,19)
        g.DrawRectangle(pen, 3, 5, 18, 14);

        // Three offset horizontal lines
        g.DrawLine(pen, 7, 9, 11, 9);
        g.DrawLine(pen, 9, 12, 15, 12);
        g.DrawLine(pen, 7, 15, 13, 15);

        return bmp;
    }

    #endregion

    /// <summary>
    /// Hidden exposure keeps the component off the toolbar panels.
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.hidden;
    /// <summary>
    /// This fixed id identifies the component type in saved documents, so changing it stops
    /// existing instances from loading as this component.
    /// </summary>
    public override Guid ComponentGuid => new("a1b2c3d4-0006-4000-8000-000000000006");
}
