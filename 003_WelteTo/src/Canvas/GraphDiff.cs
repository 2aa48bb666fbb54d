/*
 * Compares two graph JSON documents and records the differences as value changes, added and
 * removed connections, and added and removed components, then can replay those differences onto a
 * live Grasshopper document. Compute parses both roots, snapshots pre-existing components keyed by
 * id, treats entries flagged isNew or carrying a tempId as additions, compares matched snapshots
 * kind by kind, and set-differences the two connection lists. Apply consumes the lists in a fixed
 * order and records each created object's tempId → InstanceGuid in CreatedComponentMap. That map
 * is state shared with connection resolution, so connections naming a tempId resolve only after
 * Apply has created that component on the same instance.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;

namespace WelteTo.Canvas;

/// <summary>
/// Produces a structured diff between two Grasshopper graph JSON strings.
/// Compares component parameter values, connections, and structural changes.
///
/// Can also apply the computed diff to a live GH_Document:
/// - Parameter changes → update slider values, toggle values, panel text, value list selections
/// - Removed connections → call RemoveSource on IGH_Params
/// - Added connections → call AddSource on IGH_Params
/// - Removed components → remove from document
/// - Added components → create and add to document
/// </summary>
internal class GraphDiff
{
    /// <summary>
    /// Only Compute fills these lists. Apply reads them without clearing them, so calling Apply
    /// twice replays the same changes.
    /// </summary>
    public List<ValueChange> ValueChanges { get; } = new();
    public List<ConnectionDelta> AddedConnections { get; } = new();
    public List<ConnectionDelta> RemovedConnections { get; } = new();
    public List<ComponentAddition> AddedComponents { get; } = new();
    public List<ComponentRemoval> RemovedComponents { get; } = new();

    /// <summary>Map from tempId → actual instance Guid, populated during Apply.</summary>
    internal Dictionary<string, System.Guid> CreatedComponentMap { get; } = new(System.StringComparer.OrdinalIgnoreCase);

    public bool HasChanges =>
        ValueChanges.Count > 0 || AddedConnections.Count > 0 ||
        RemovedConnections.Count > 0 || AddedComponents.Count > 0 ||
        RemovedComponents.Count > 0;

    /// <summary>
    /// Counts every entry once. A removed component and each of its listed removed connections
    /// therefore add separately: 1 removal plus 2 connections gives 3.
    /// </summary>
    public int TotalChanges =>
        ValueChanges.Count + AddedConnections.Count + RemovedConnections.Count +
        AddedComponents.Count + RemovedComponents.Count;

    /// <summary>All component IDs involved in any change (for highlighting).</summary>
    public HashSet<string> AffectedComponentIds
    {
        get
        {
            // The set is case-insensitive, so ids that differ only in letter case collapse to one.
            // Added components contribute ids only through connections that name their tempIds.
            var ids = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var vc in ValueChanges) ids.Add(vc.ComponentId);
            // Connection endpoints can be tempIds of added components, so this set may hold keys
            // that are not Guids.
            foreach (var ac in AddedConnections) { ids.Add(ac.FromComponentId); ids.Add(ac.ToComponentId); }
            foreach (var rc in RemovedConnections) { ids.Add(rc.FromComponentId); ids.Add(rc.ToComponentId); }
            foreach (var rm in RemovedComponents) ids.Add(rm.ComponentId);
            return ids;
        }
    }

    /// <summary>Compact snapshot of a component for diff comparison.</summary>
    private struct CompSnap
    {
        /// <summary>
        /// ParseComponents fills this from Str, which yields "" rather than null, so Id.Length is
        /// safe to read on parsed snapshots.
        /// </summary>
        public string? Id;             // instance id
        public string Name;            // displayed name / nickname
        public string? Kind;           // slider/toggle/panel/valueList/component
        public double? SliderVal;
        public bool? ToggleVal;
        public string? PanelVal;
        /// <summary>
        /// Order matters, because CompareComponent pairs original and proposed items by index.
        /// </summary>
        public List<(string Name, string Value, bool Selected)>? VlItems;
    }

    /// <summary>
    /// Compute the diff between an original graph and a proposed graph JSON.
    /// </summary>
    public static GraphDiff Compute(string originalJson, string proposedJson)
    {
        // Blank input on either side yields an empty diff whose HasChanges is false.
        var diff = new GraphDiff();
        if (string.IsNullOrWhiteSpace(originalJson) || string.IsNullOrWhiteSpace(proposedJson))
            return diff;

        // Any exception inside this block lands in the catch, including malformed JSON and a
        // non-object where TryGetProperty is called. A "decimals" value that is not an integer
        // also throws from GetInt32.
        try
        {
            // Both documents are disposed when Compute exits. Everything needed afterwards is
            // copied out into strings, doubles and bools first.
            using var origDoc = JsonDocument.Parse(originalJson);
            using var propDoc = JsonDocument.Parse(proposedJson);
            var orig = origDoc.RootElement;
            var prop = propDoc.RootElement;

            // Parse component values from both
            var origComps = ParseComponents(orig);
            // Entries that are new or carry a tempId are excluded, so both dictionaries hold only
            // pre-existing components keyed by their "id".
            var propComps = ParseComponents(prop);

            // IDs of components added in the proposed graph; these are not reported as removed.
            var proposedIds = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

            // Find "isNew" components — components present only in the proposed graph.
            if (prop.TryGetProperty("components", out var propArr) && propArr.ValueKind == JsonValueKind.Array)
            {
                // A component counts as an addition when isNew is true or tempId is non-empty, and
                // the key prefers tempId over id. Example: {"isNew":true,"id":"A"} is keyed "A",
                // and {"tempId":"n1"} is keyed "n1". An isNew entry with neither field is skipped.
                foreach (var comp in propArr.EnumerateArray())
                {
                    bool isNew = comp.TryGetProperty("isNew", out var newEl) &&
                                 newEl.ValueKind == JsonValueKind.True;
                    string tempId = Str(comp, "tempId");
                    if (!isNew && tempId.Length == 0) continue;

                    string key = tempId.Length > 0 ? tempId : Str(comp, "id");
                    if (key.Length == 0) continue;
                    // proposedIds later suppresses a removal for an original id that the proposal
                    // re-lists as new.
                    proposedIds.Add(key);

                    // TypeName comes from "name". For unknown kinds it is looked up in the
                    // component server, and for sliders it becomes the nickname.
                    var add = new ComponentAddition
                    {
                        TempId   = key,
                        TypeName = Str(comp, "name"),
                        Kind     = comp.TryGetProperty("kind", out var k) && k.ValueKind == JsonValueKind.String
                                       ? k.GetString() : null,
                    };
                    // When position is absent or non-numeric, X and Y keep their initial values. A
                    // position of exactly (0,0) makes CreateGhObject auto-place the object.
                    if (comp.TryGetProperty("position", out var pos) && pos.ValueKind == JsonValueKind.Object)
                    {
                        if (pos.TryGetProperty("x", out var px) && px.ValueKind == JsonValueKind.Number)
                            add.X = (float)px.GetDouble();
                        if (pos.TryGetProperty("y", out var py) && py.ValueKind == JsonValueKind.Number)
                            add.Y = (float)py.GetDouble();
                    }
                    if (add.Kind == "slider")
                    {
                        // Each slider field is optional, and non-numeric values are ignored.
                        if (comp.TryGetProperty("value",   out var sv) && sv.ValueKind == JsonValueKind.Number) add.SliderValue   = sv.GetDouble();
                        if (comp.TryGetProperty("min",     out var mn) && mn.ValueKind == JsonValueKind.Number) add.SliderMin     = mn.GetDouble();
                        if (comp.TryGetProperty("max",     out var mx) && mx.ValueKind == JsonValueKind.Number) add.SliderMax     = mx.GetDouble();
                        if (comp.TryGetProperty("decimals",out var dc) && dc.ValueKind == JsonValueKind.Number) add.SliderDecimals = dc.GetInt32();
                    }
                    else if (add.Kind == "toggle")
                    {
                        // When "value" is present, anything other than JSON true (false, null, a
                        // string) gives false. When it is absent, ToggleValue stays unset and the
                        // new toggle keeps its default.
                        if (comp.TryGetProperty("value", out var tv))
                            add.ToggleValue = tv.ValueKind == JsonValueKind.True;
                    }
                    else if (add.Kind == "panel")
                    {
                        if (comp.TryGetProperty("value", out var pv) && pv.ValueKind == JsonValueKind.String)
                            add.PanelText = pv.GetString();
                    }
                    else if (add.Kind == "valueList" &&
                             comp.TryGetProperty("items", out var itemsEl) &&
                             itemsEl.ValueKind == JsonValueKind.Array)
                    {
                        // Items keep JSON order, duplicates included. An item is selected only for
                        // a literal true.
                        add.VlItems = new List<(string Name, string Value, bool Selected)>();
                        foreach (var item in itemsEl.EnumerateArray())
                        {
                            bool sel = item.TryGetProperty("selected", out var selEl) &&
                                       selEl.ValueKind == JsonValueKind.True;
                            add.VlItems.Add((Str(item, "name"), Str(item, "value"), sel));
                        }
                    }
                    diff.AddedComponents.Add(add);
                }
            }

            // Compare components present in both graphs
            foreach (var (id, origComp) in origComps)
            {
                // Components present only in the original are handled by the removal loop below.
                // Those present only in the proposal were handled as additions above.
                if (!propComps.TryGetValue(id, out var propComp)) continue;
                CompareComponent(origComp, propComp, diff);
            }

            // Find removed components (in original but not in proposed)
            foreach (var (id, origComp) in origComps)
            {
                // Example: original id "X" missing from the proposal and not re-listed as new is
                // reported as removed, named by its nickName or else its name.
                if (!propComps.ContainsKey(id) && !proposedIds.Contains(id))
                    diff.RemovedComponents.Add(new ComponentRemoval
                    {
                        ComponentId   = id,
                        ComponentName = origComp.Name,
                    });
            }

            // Parse connections
            var origConns = ParseConnections(orig);
            var propConns = ParseConnections(prop);

            // Find added and removed connections
            var origSet = new HashSet<ConnectionDelta>(origConns);
            // Membership depends on how ConnectionDelta defines equality. The lists, not the sets,
            // are walked, so output keeps JSON order and repeated entries are reported once per
            // occurrence.
            var propSet = new HashSet<ConnectionDelta>(propConns);

            foreach (var conn in propConns)
                if (!origSet.Contains(conn))
                    diff.AddedConnections.Add(conn);

            foreach (var conn in origConns)
                if (!propSet.Contains(conn))
                    diff.RemovedConnections.Add(conn);
        }
        catch
        {
            // Parse error — return empty diff, not the part parsed so far
            return new GraphDiff();
        }

        return diff;
    }

    // ── Parsing helpers ──────────────────────────────────────────────────

    private static Dictionary<string, CompSnap> ParseComponents(JsonElement root)
    {
        // Lookups ignore case, and a later entry with the same id overwrites an earlier one.
        var result = new Dictionary<string, CompSnap>(System.StringComparer.OrdinalIgnoreCase);
        if (!root.TryGetProperty("components", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return result;

        foreach (var comp in arr.EnumerateArray())
        {
            // Skip newly added components — they have no matching original.
            bool isNew = comp.TryGetProperty("isNew", out var newEl) &&
                         newEl.ValueKind == JsonValueKind.True;
            // Uses the same test Compute uses to pick additions, so no component is both matched
            // and added.
            if (isNew || Str(comp, "tempId").Length > 0) continue;

            var snap = new CompSnap
            {
                Id   = Str(comp, "id"),
                Name = Str(comp, "nickName").Length > 0 ? Str(comp, "nickName") : Str(comp, "name"),
                Kind = Str(comp, "kind"),
            };

            // Kind strings are compared case-sensitively. A kind such as "Slider" gets no value
            // and is never reported as a value change.
            if (snap.Kind == "slider" && comp.TryGetProperty("value", out var sv) && sv.ValueKind == JsonValueKind.Number)
                snap.SliderVal = sv.GetDouble();
            if (snap.Kind == "toggle" && comp.TryGetProperty("value", out var tv))
                snap.ToggleVal = tv.ValueKind == JsonValueKind.True;
            if (snap.Kind == "panel" && comp.TryGetProperty("value", out var pv) && pv.ValueKind == JsonValueKind.String)
                snap.PanelVal = pv.GetString();
            if (snap.Kind == "valueList" && comp.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                snap.VlItems = new List<(string, string, bool)>();
                foreach (var item in items.EnumerateArray())
                {
                    bool selected = item.TryGetProperty("selected", out var selEl) && selEl.ValueKind == JsonValueKind.True;
                    snap.VlItems.Add((Str(item, "name"), Str(item, "value"), selected));
                }
            }

            // Entries without a string id are dropped, so they can be neither compared nor
            // reported as removed.
            if (snap.Id.Length > 0)
                result[snap.Id] = snap;
        }

        return result;
    }

    private static List<ConnectionDelta> ParseConnections(JsonElement root)
    {
        var result = new List<ConnectionDelta>();
        if (!root.TryGetProperty("connections", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return result;

        foreach (var conn in arr.EnumerateArray())
        {
            // Entries lacking "from" or "to" are skipped. Missing fields inside them become "".
            if (!conn.TryGetProperty("from", out var f) || !conn.TryGetProperty("to", out var t))
                continue;

            result.Add(new ConnectionDelta
            {
                FromComponentId   = Str(f, "componentId"),
                FromComponentName = Str(f, "componentName"),
                FromParam         = Str(f, "param"),
                ToComponentId     = Str(t, "componentId"),
                ToComponentName   = Str(t, "componentName"),
                ToParam           = Str(t, "param"),
            });
        }

        return result;
    }

    // ── Component comparison ─────────────────────────────────────────────

    private static void CompareComponent(CompSnap orig, CompSnap prop, GraphDiff diff)
    {
        // Slider value change
        if (orig.Kind == "slider" && orig.SliderVal.HasValue && prop.SliderVal.HasValue)
        {
            // Uses an absolute tolerance of 1e-10, so 0.5 against 0.5000000000001 is no change.
            // Only the original's kind is checked, but prop.SliderVal is set only when the
            // proposed kind is also slider.
            if (System.Math.Abs(orig.SliderVal.Value - prop.SliderVal.Value) > 1e-10)
            {
                diff.ValueChanges.Add(new ValueChange
                {
                    ComponentId  = orig.Id,
                    ComponentName = orig.Name,
                    Kind         = ChangeKind.SliderValue,
                    OldDisplay   = FormatNum(orig.SliderVal.Value),
                    NewDisplay   = FormatNum(prop.SliderVal.Value),
                    NewSliderValue = prop.SliderVal.Value,
                });
            }
        }

        // Toggle value change
        if (orig.Kind == "toggle" && orig.ToggleVal.HasValue && prop.ToggleVal.HasValue)
        {
            // Display strings come from bool.ToString lowered, giving "true" or "false".
            if (orig.ToggleVal.Value != prop.ToggleVal.Value)
            {
                diff.ValueChanges.Add(new ValueChange
                {
                    ComponentId   = orig.Id,
                    ComponentName = orig.Name,
                    Kind          = ChangeKind.ToggleValue,
                    OldDisplay    = orig.ToggleVal.Value.ToString().ToLower(),
                    NewDisplay    = prop.ToggleVal.Value.ToString().ToLower(),
                    NewToggleValue = prop.ToggleVal.Value,
                });
            }
        }

        // Panel text change
        if (orig.Kind == "panel" && orig.PanelVal != prop.PanelVal && prop.PanelVal != null)
        {
            // Reported only when the proposed text is a string that differs from the original. A
            // missing original value displays as "". Example: "abc" → "abd" gives one change with
            // those two displays.
            diff.ValueChanges.Add(new ValueChange
            {
                ComponentId   = orig.Id,
                ComponentName = orig.Name,
                Kind          = ChangeKind.PanelText,
                OldDisplay    = Trunc(orig.PanelVal ?? "", 24),
                NewDisplay    = Trunc(prop.PanelVal, 24),
                NewPanelText  = prop.PanelVal,
            });
        }

        // Value List selections change
        // Only diff indices present in both items lists.
        if (orig.Kind == "valueList" && orig.VlItems != null && prop.VlItems != null)
        {
            // Only shared indices decide whether anything changed, but the new selection gathers
            // every selected proposed Value. Example: original [a✓, b] and proposed [a, b✓, c✓]
            // differ at indices 0 and 1, so the selection becomes the Values of b and c. The
            // displays list Names, whereas Apply matches these Values against item Expressions.
            bool changed = false;
            var newSelected = new List<string>();
            int n = System.Math.Min(orig.VlItems.Count, prop.VlItems.Count);
            for (int i = 0; i < n; i++)
            {
                if (orig.VlItems[i].Selected != prop.VlItems[i].Selected) changed = true;
                if (prop.VlItems[i].Selected) newSelected.Add(prop.VlItems[i].Value);
            }
            // The new selection, like the display below, also holds items beyond the compared range.
            for (int i = n; i < prop.VlItems.Count; i++)
                if (prop.VlItems[i].Selected) newSelected.Add(prop.VlItems[i].Value);
            // If only items past the shared count differ, no change is recorded.
            if (changed)
            {
                string oldDisplay = string.Join(", ", orig.VlItems.Where(x => x.Selected).Select(x => x.Name));
                string newDisplay = string.Join(", ", prop.VlItems.Where(x => x.Selected).Select(x => x.Name));
                diff.ValueChanges.Add(new ValueChange
                {
                    ComponentId   = orig.Id,
                    ComponentName = orig.Name,
                    Kind          = ChangeKind.ValueListSelection,
                    OldDisplay    = Trunc(oldDisplay, 24),
                    NewDisplay    = Trunc(newDisplay, 24),
                    NewSelectedExpressions = newSelected,
                });
            }
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────────

    private static string Str(JsonElement el, string prop) =>
        el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";

    /// <summary>
    /// Example: 0.1234567 gives "0.123457" (8 chars) and is kept. 1.23456789e-7 gives "1.23457E-07"
    /// (11 chars), which falls back to "0.00".
    /// </summary>
    private static string FormatNum(double v)
    {
        // Show up to 6 significant digits, fall back to 2 decimals when too long
        string s = v.ToString("G6");
        if (s.Length > 10) s = v.ToString("F2");
        return s;
    }

    /// <summary>
    /// Keeps max-1 characters plus an ellipsis, so the result is exactly max long. A 30-character
    /// string with max 24 becomes 23 characters and "…".
    /// </summary>
    private static string Trunc(string s, int max) =>
        s.Length > max ? s[..(max - 1)] + "…" : s;

    // ── Apply to document ─────────────────────────────────────────────────

    /// <summary>
    /// Apply all changes in this diff to a live Grasshopper document.
    /// Caller must be on the UI thread and must have already disabled solutions.
    /// Apply order: removals → additions → value changes → removed connections → added connections.
    /// </summary>
    public void Apply(GH_Document doc, string? groupName = null)
    {
        // 1. Remove components first (before making new connections)
        foreach (var removal in RemovedComponents)
        {
            // Ids that are not Guids, and objects no longer in the document, are skipped without
            // error.
            if (!System.Guid.TryParse(removal.ComponentId, out var guid)) continue;
            var obj = doc.FindObject(guid, true);
            if (obj != null) doc.RemoveObject(obj, false);
        }

        // 2. Add new components
        float autoY = 0f;
        // autoY is shared across all additions, so successive auto-placed objects stack 80 units
        // apart.
        foreach (var addition in AddedComponents)
        {
            // A failed creation, such as an unknown type name, leaves no map entry, so later
            // connections naming that tempId do not resolve and are skipped.
            var obj = CreateGhObject(addition, doc, groupName, ref autoY);
            if (obj != null)
                CreatedComponentMap[addition.TempId] = obj.InstanceGuid;
        }

        // 3. Update value changes on existing components
        foreach (var vc in ValueChanges)
        {
            // Only pre-existing components are targeted. If the found object is not of the
            // expected type for the change kind, the change is silently ignored.
            if (!System.Guid.TryParse(vc.ComponentId, out var guid)) continue;
            var obj = doc.FindObject(guid, true);
            if (obj == null) continue;

            switch (vc.Kind)
            {
                case ChangeKind.SliderValue:
                    if (obj is GH_NumberSlider slider && vc.NewSliderValue.HasValue)
                        slider.SetSliderValue((decimal)vc.NewSliderValue.Value);
                    break;

                case ChangeKind.ToggleValue:
                    if (obj is GH_BooleanToggle toggle && vc.NewToggleValue.HasValue)
                    {
                        toggle.Value = vc.NewToggleValue.Value;
                        // Passing false expires the object without asking for an immediate
                        // solution, matching the caller's precondition that solutions are
                        // disabled.
                        toggle.ExpireSolution(false);
                    }
                    break;

                case ChangeKind.PanelText:
                    if (obj is GH_Panel panel && vc.NewPanelText != null)
                    {
                        panel.UserText = vc.NewPanelText;
                        panel.ExpireSolution(false);
                    }
                    break;

                case ChangeKind.ValueListSelection:
                    if (obj is GH_ValueList vl && vc.NewSelectedExpressions != null)
                    {
                        // Each item's flag is rebuilt from scratch by exact, case-sensitive
                        // matching of Expression against the stored Values. An empty list
                        // deselects every item.
                        foreach (var vItem in vl.ListItems)
                            vItem.Selected = vc.NewSelectedExpressions.Contains(vItem.Expression);
                        vl.ExpireSolution(false);
                    }
                    break;
            }
        }

        // 4. Remove connections
        foreach (var conn in RemovedConnections)
        {
            // Endpoints that cannot be resolved, whether by id or by parameter name, are skipped
            // silently.
            var (fromParam, toParam) = ResolveParams(doc, conn);
            if (fromParam != null && toParam != null)
                toParam.RemoveSource(fromParam);
        }

        // 5. Add connections
        foreach (var conn in AddedConnections)
        {
            // Runs after step 2, so endpoints given as tempIds now resolve through
            // CreatedComponentMap.
            var (fromParam, toParam) = ResolveParams(doc, conn);
            if (fromParam != null && toParam != null)
                toParam.AddSource(fromParam);
        }
    }

    /// <summary>
    /// Create an IGH_DocumentObject from a ComponentAddition. Special types (slider,
    /// toggle, panel, valueList) are handled specially; everything else goes through
    /// the Grasshopper component server.
    /// </summary>
    private static IGH_DocumentObject? CreateGhObject(ComponentAddition add, GH_Document doc,
        string? groupName, ref float autoY)
    {
        // Every branch calls CreateAttributes, because Attributes.Pivot is set on the result
        // further down.
        IGH_DocumentObject? obj = null;

        switch (add.Kind)
        {
            case "slider":
                var slider = new GH_NumberSlider();
                slider.CreateAttributes();
                // Range and precision are assigned before the value, so the value is applied last
                // against the new settings.
                if (add.SliderMin.HasValue)      slider.Slider.Minimum     = (decimal)add.SliderMin.Value;
                if (add.SliderMax.HasValue)      slider.Slider.Maximum     = (decimal)add.SliderMax.Value;
                if (add.SliderDecimals.HasValue) slider.Slider.DecimalPlaces = add.SliderDecimals.Value;
                if (add.SliderValue.HasValue)    slider.SetSliderValue((decimal)add.SliderValue.Value);
                // For sliders the "name" field sets the nickname instead of driving a
                // component-server lookup.
                if (add.TypeName.Length > 0)     slider.NickName = add.TypeName;
                obj = slider;
                break;

            case "toggle":
                var toggle = new GH_BooleanToggle();
                toggle.CreateAttributes();
                if (add.ToggleValue.HasValue) toggle.Value = add.ToggleValue.Value;
                obj = toggle;
                break;

            case "panel":
                var panel = new GH_Panel();
                panel.CreateAttributes();
                if (add.PanelText != null) panel.UserText = add.PanelText;
                obj = panel;
                break;

            case "valueList":
                var vl = new GH_ValueList();
                vl.CreateAttributes();
                if (add.VlItems != null)
                {
                    // Removes whatever items the new list starts with, but only when items were
                    // supplied. Otherwise the list is added as created.
                    vl.ListItems.Clear();
                    foreach (var (name, value, selected) in add.VlItems)
                    {
                        var item = new GH_ValueListItem(name, value);
                        item.Selected = selected;
                        vl.ListItems.Add(item);
                    }
                }
                obj = vl;
                break;

            default:
                // Any other kind, null included, is looked up by name. A failed lookup returns
                // null before anything is added to the document.
                obj = FindAndCreateComponent(add.TypeName);
                break;
        }

        if (obj == null) return null;

        // Positioning
        if (add.X != 0 || add.Y != 0)
            obj.Attributes.Pivot = new PointF(add.X, add.Y);
        else
            obj.Attributes.Pivot = AutoPosition(doc, groupName, ref autoY);

        // Added only after the pivot is set, so the object enters the document already positioned.
        doc.AddObject(obj, false);

        // Add to group if specified
        if (!string.IsNullOrWhiteSpace(groupName))
        {
            // Only the first group whose nickname matches, ignoring case, is used. Its ID list is
            // extended in place, and the Contains check keeps membership free of duplicates.
            var targetGroup = doc.Objects
                .OfType<GH_Group>()
                .FirstOrDefault(g => string.Equals(g.NickName, groupName, System.StringComparison.OrdinalIgnoreCase));
            if (targetGroup != null)
            {
                var ids = targetGroup.ObjectIDs;
                if (!ids.Contains(obj.InstanceGuid))
                    ids.Add(obj.InstanceGuid);
            }
        }

        return obj;
    }

    /// <summary>Search the GH component server for a proxy matching the given name and instantiate it.</summary>
    private static IGH_DocumentObject? FindAndCreateComponent(string typeName)
    {
        // Scans proxies linearly. The first non-obsolete proxy whose Name or NickName matches,
        // ignoring case, wins, so an ambiguous name resolves by enumeration order.
        if (string.IsNullOrWhiteSpace(typeName)) return null;
        var server = Grasshopper.Instances.ComponentServer;
        IGH_ObjectProxy? proxy = null;
        foreach (var p in server.ObjectProxies)
        {
            if (p.Obsolete) continue;
            if (string.Equals(p.Desc.Name, typeName, System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(p.Desc.NickName, typeName, System.StringComparison.OrdinalIgnoreCase))
            {
                proxy = p;
                break;
            }
        }
        if (proxy == null) return null;
        var inst = proxy.CreateInstance();
        // A proxy whose instance is not a document object yields null, and the addition is
        // dropped.
        if (inst is IGH_DocumentObject docObj)
        {
            docObj.CreateAttributes();
            return docObj;
        }
        return null;
    }

    /// <summary>Place new objects to the right of the named group or at a sensible default.</summary>
    private static PointF AutoPosition(GH_Document doc, string? groupName, ref float autoY)
    {
        // Example: if the group's members reach right = 500 and top = 100 with autoY = 0, the
        // result is (620, 100) and the next is (620, 180). Without a usable group the results are
        // (200, 200), then (200, 280).
        if (!string.IsNullOrWhiteSpace(groupName))
        {
            var targetGroup = doc.Objects
                .OfType<GH_Group>()
                .FirstOrDefault(g => string.Equals(g.NickName, groupName, System.StringComparison.OrdinalIgnoreCase));
            if (targetGroup != null)
            {
                var memberIds = new HashSet<System.Guid>(targetGroup.ObjectIDs);
                float maxRight = float.MinValue;
                float minTop   = float.MaxValue;
                foreach (var o in doc.Objects.Where(o => memberIds.Contains(o.InstanceGuid)))
                {
                    // Members without attributes are ignored. If none have attributes, maxRight
                    // stays at float.MinValue and the fallback position is used.
                    if (o.Attributes == null) continue;
                    var b = o.Attributes.Bounds;
                    if (b.Right > maxRight) maxRight = b.Right;
                    if (b.Top   < minTop)   minTop   = b.Top;
                }
                if (maxRight > float.MinValue)
                {
                    var pos = new PointF(maxRight + 120f, minTop + autoY);
                    autoY += 80f;
                    return pos;
                }
            }
        }
        var fallback = new PointF(200f, 200f + autoY);
        autoY += 80f;
        return fallback;
    }

    /// <summary>Resolve FromParam and ToParam from a ConnectionDelta by searching doc by Guid strings.</summary>
    private (IGH_Param? from, IGH_Param? to) ResolveParams(GH_Document doc, ConnectionDelta conn)
    {
        // Both endpoints must resolve, or neither parameter is returned.
        if (!TryResolveGuid(conn.FromComponentId, out var fromGuid)) return (null, null);
        if (!TryResolveGuid(conn.ToComponentId, out var toGuid)) return (null, null);

        var fromObj = doc.FindObject(fromGuid, true);
        var toObj = doc.FindObject(toGuid, true);
        if (fromObj == null || toObj == null) return (null, null);

        // Resolve the "from" as an output param
        IGH_Param? fromParam = null;
        // On a component, the output is matched by exact, case-sensitive Name or NickName. A
        // floating parameter object such as a slider is used directly, and FromParam is ignored.
        if (fromObj is IGH_Component fromComp)
            fromParam = fromComp.Params.Output.FirstOrDefault(p =>
                p.Name == conn.FromParam || p.NickName == conn.FromParam);
        else if (fromObj is IGH_Param fromAsParam)
            fromParam = fromAsParam;

        // Resolve the "to" as an input param
        IGH_Param? toParam = null;
        // Mirrors the "from" lookup but searches inputs. Either side may still be null, and the
        // callers check both before connecting.
        if (toObj is IGH_Component toComp)
            toParam = toComp.Params.Input.FirstOrDefault(p =>
                p.Name == conn.ToParam || p.NickName == conn.ToParam);
        else if (toObj is IGH_Param toAsParam)
            toParam = toAsParam;

        return (fromParam, toParam);
    }

    /// <summary>
    /// Resolve an ID or tempId to a System.Guid.
    /// For existing components the id is the object's InstanceGuid string;
    /// for added components we look up the created object via CreatedComponentMap.
    /// </summary>
    private bool TryResolveGuid(string idOrTempId, out System.Guid guid)
    {
        // Try as a tempId from an addition first, since an added component's key may itself be a Guid
        if (CreatedComponentMap.TryGetValue(idOrTempId, out guid))
            return true;
        // Then as a plain Guid (existing components)
        if (System.Guid.TryParse(idOrTempId, out guid))
            return true;
        // Callers test the return value and never use guid when it is false.
        guid = System.Guid.Empty;
        return false;
    }
}
