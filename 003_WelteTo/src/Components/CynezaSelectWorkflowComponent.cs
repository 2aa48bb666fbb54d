/*
 * Grasshopper component that takes a list of workflows, shows their names in a canvas dropdown and
 * a context menu, and outputs the chosen one. The choice is kept both as an index and as a
 * workflow id. On each solve the id is searched for first, so the choice follows its workflow when
 * the input list is reordered, and the clamped index is the fallback. Picking from the menu sets
 * SelectedIndex, which updates the id and starts a new solve. Write and Read save both values with
 * the document.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;
using WelteTo.Canvas;
using WelteTo.Types;

namespace WelteTo.Components;

/// <summary>Select one workflow from the list; output to Cyneza Run or Solver.</summary>
public class CynezaSelectWorkflowComponent : GH_Component
{
    /// <summary>
    /// Can be out of range for the current input until SolveInstance clamps it.
    /// </summary>
    private int _selectedIndex;
    /// <summary>
    /// Kept in step with _workflowIds, same length and order as the input, and rebuilt on every
    /// solve.
    /// </summary>
    private readonly List<string> _workflowNames = new();
    private readonly List<string> _workflowIds = new();
    private string _selectedWorkflowId = "";

    public CynezaSelectWorkflowComponent()
        : base("Cyneza Select Workflow", "SelectWf", "Select one workflow from the list. Connect Workflows from Cyneza Account, click dropdown to choose, output to Run or Solver.", "Cyneza", "Account") { }

    public override void CreateAttributes() => Attributes = new CynezaSelectWorkflowAttributes(this);

    public override TimeSpan ProcessorTime => TimeSpan.Zero;

    internal IReadOnlyList<string> WorkflowNamesForDropdown => _workflowNames;
    internal int SelectedIndex
    {
        get => _selectedIndex;
        // The id changes only for an in-range index, so an out-of-range value keeps the old id,
        // which ResolveSelectedIndex still tries first.
        set
        {
            _selectedIndex = value;
            if (value >= 0 && value < _workflowIds.Count)
                _selectedWorkflowId = _workflowIds[value] ?? "";
        }
    }

    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
    {
        pManager.AddParameter(new WelteTo.Types.Param_CynezaWorkflow(), "Workflows", "Wf", "List of workflows from Cyneza Account", GH_ParamAccess.list);
    }

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
    {
        pManager.AddParameter(new WelteTo.Types.Param_CynezaWorkflow(), "Workflow", "Wf", "Selected workflow. Connect to Cyneza Run or Solver.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        var input = new List<GH_CynezaWorkflow>();
        // With no input both lists are emptied, the message reads "0 workflow(s)" and an empty
        // workflow is output.
        if (!DA.GetDataList(0, input) || input == null)
        {
            _workflowNames.Clear();
            _workflowIds.Clear();
            Message = $"{_workflowNames.Count} workflow(s)";
            DA.SetData(0, new GH_CynezaWorkflow(new WelteTo.Types.CynezaWorkflow("", "", "", "")));
            return;
        }

        _workflowNames.Clear();
        _workflowIds.Clear();
        for (int i = 0; i < input.Count; i++)
        {
            var gwf = input[i];
            if (gwf?.Value != null)
            {
                var w = gwf.Value;
                // An empty name falls back to the id, so a workflow with name "" and id "abc" is
                // listed as "abc".
                _workflowNames.Add(string.IsNullOrEmpty(w.WorkflowName) ? (w.WorkflowId ?? "") : w.WorkflowName);
                _workflowIds.Add(w.WorkflowId ?? "");
            }
            else
            {
                // Null entries still get a slot so list positions keep matching input positions.
                _workflowNames.Add("?");
                _workflowIds.Add("");
            }
        }
        Message = $"{_workflowNames.Count} workflow(s)";

        if (_workflowNames.Count == 0)
        {
            DA.SetData(0, new GH_CynezaWorkflow(new WelteTo.Types.CynezaWorkflow("", "", "", "")));
            return;
        }

        var effectiveIdx = ResolveSelectedIndex(input);
        // Example: the saved id is not in the input, _selectedIndex is 5 and there are 3 inputs,
        // so the index becomes 2.
        if (effectiveIdx >= input.Count)
            effectiveIdx = input.Count - 1;
        if (effectiveIdx < 0)
            effectiveIdx = 0;
        _selectedIndex = effectiveIdx;
        var selected = input[effectiveIdx];
        // A null entry or one with an empty id leaves the previous id in place, so that workflow
        // is found again if it comes back.
        if (selected?.Value != null && !string.IsNullOrEmpty(selected.Value.WorkflowId))
            _selectedWorkflowId = selected.Value.WorkflowId;
        // A null input entry is replaced by an empty workflow on the output.
        DA.SetData(0, selected ?? new GH_CynezaWorkflow(new WelteTo.Types.CynezaWorkflow("", "", "", "")));
    }

    private int ResolveSelectedIndex(List<GH_CynezaWorkflow> workflows)
    {
        if (!string.IsNullOrWhiteSpace(_selectedWorkflowId))
        {
            for (var i = 0; i < workflows.Count; i++)
            {
                // Only the first input with a matching id is returned when ids repeat.
                var id = workflows[i]?.Value?.WorkflowId;
                if (!string.IsNullOrEmpty(id) && string.Equals(id, _selectedWorkflowId, StringComparison.Ordinal))
                    return i;
            }
        }

        var fallback = _selectedIndex;
        if (fallback >= workflows.Count)
            fallback = workflows.Count - 1;
        if (fallback < 0)
            fallback = 0;
        return fallback;
    }

    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        // These keys must match the ones Read looks for.
        writer.SetInt32("cyneza_selIdx", _selectedIndex);
        writer.SetString("cyneza_selWfId", _selectedWorkflowId ?? "");
        return base.Write(writer);
    }

    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        // Each key is checked first, so files saved without it keep the current values.
        if (reader.ItemExists("cyneza_selIdx"))
            _selectedIndex = reader.GetInt32("cyneza_selIdx");
        if (reader.ItemExists("cyneza_selWfId"))
            _selectedWorkflowId = reader.GetString("cyneza_selWfId") ?? "";
        return base.Read(reader);
    }

    public override void AppendAdditionalMenuItems(System.Windows.Forms.ToolStripDropDown menu)
    {
        base.AppendAdditionalMenuItems(menu);
        if (_workflowNames.Count == 0) return;
        GH_DocumentObject.Menu_AppendSeparator(menu);
        for (int i = 0; i < _workflowNames.Count; i++)
        {
            // Copies the loop variable so each menu handler captures its own index.
            int index = i;
            bool isSelected = i == _selectedIndex;
            // Clicking an item sets the selection, expires the solution so the output is
            // recomputed, and redraws the canvas.
            GH_DocumentObject.Menu_AppendItem(
                menu,
                _workflowNames[i],
                (s, ev) => { SelectedIndex = index; ExpireSolution(true); Grasshopper.Instances.InvalidateCanvas(); },
                true,
                isSelected);
        }
    }

    protected override System.Drawing.Bitmap Icon => CynezaIcons.AccountIcon;

    /// <summary>
    /// Grasshopper uses this fixed GUID to find the component type in saved files, so changing it
    /// stops existing definitions from loading this component.
    /// </summary>
    public override Guid ComponentGuid => new("A1B2C3D4-0005-4000-8000-000000000005");
}
