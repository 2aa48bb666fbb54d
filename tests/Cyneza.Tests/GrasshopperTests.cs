/*
 * Builds a Grasshopper document with the account, workflow selector, solver, slider and input
 * components, feeds the account's output into the selector, and solves it. It then checks that the
 * selector keeps the chosen workflow by id, not by position, when the account's list is reordered.
 * It also writes the document to a GH_Archive and reads it into a new document, which must restore
 * that choice along with the account's ids, the solver's step count and bound slider, and the
 * input's history.
 */
using GH_IO.Serialization;
using Grasshopper.Kernel;
using WelteTo.Components;
using WelteTo.Types;

namespace Cyneza.Tests;

/// <summary>The Grasshopper plug-in's components in a document of the Grasshopper stand-in, solved as Grasshopper would.</summary>
public class GrasshopperTests
{
    /// <summary>
    /// Reads the workflow value on the selector's first output; Single throws unless there is
    /// exactly one selector and exactly one value, so a solve must leave a single choice.
    /// </summary>
    private static string Chosen(GH_Document doc) =>
        ((GH_CynezaWorkflow)doc.Objects.OfType<CynezaSelectWorkflowComponent>().Single()
            .Params.Output[0].VolatileData.AllData(true).Single()).Value.WorkflowId;

    [Fact]
    public void SelectWorkflow_KeepsTheChosenWorkflowById_ThroughAReorderAndAReopen_WithEachComponentsState()
    {
        _ = ServiceStandIn.BaseUrl;
        var account = new CynezaAccountComponent();
        account.WorkflowIds.AddRange(new[] { "wf-a", "wf-b", "wf-c" });
        account.WorkflowNames.AddRange(new[] { "A", "B", "C" });
        var select = new CynezaSelectWorkflowComponent();
        var doc = new GH_Document();
        doc.AddObject(account, false);
        doc.AddObject(select, false);
        var solver = new CynezaSolverComponent { IterSteps = 3 };
        var slider = new Grasshopper.Kernel.Special.GH_NumberSlider();
        solver.AddBoundSlider(slider.InstanceGuid);
        var input = new CynezaInputComponent { CurrentMessage = "taller" };
        doc.AddObject(solver, false);
        doc.AddObject(slider, false);
        doc.AddObject(input, false);
        input.Send();
        // With this source in place, the first solve gives the selector three workflows and it
        // starts at index 0, which is wf-a.
        select.Params.Input[0].AddSource(account.Params.Output[0]);
        doc.NewSolution(false);
        Assert.Equal("wf-a", Chosen(doc));
        Assert.Equal("3 workflow(s)", select.Message);

        // As the dropdown picks: set the index, then solve again.
        select.SelectedIndex = 1;
        select.ExpireSolution(true);
        Assert.Equal("wf-b", Chosen(doc));

        // A reload lists the same workflows in another order: wf-b, wf-c, wf-a; index 1 is now wf-c.
        foreach (var list in new[] { account.WorkflowIds, account.WorkflowNames })
        {
            // Moving the first item to the end rotates ids and names together: A,B,C becomes
            // B,C,A, and each id stays paired with its name.
            list.Add(list[0]);
            list.RemoveAt(0);
        }
        account.ExpireSolution(true);
        Assert.Equal("wf-b", Chosen(doc));
        // wf-b now sits at index 0, so the selector found its index again from the kept id instead
        // of staying at 1.
        Assert.Equal(0, select.SelectedIndex);

        var archive = new GH_Archive();
        doc.Write(archive);
        var reopened = new GH_Document();
        reopened.Read(archive);
        reopened.NewSolution(false);
        Assert.Equal("wf-b", Chosen(reopened));
        Assert.Equal(new[] { "wf-b", "wf-c", "wf-a" }, reopened.Objects.OfType<CynezaAccountComponent>().Single().WorkflowIds);
        var solverBack = reopened.Objects.OfType<CynezaSolverComponent>().Single();
        Assert.Equal(3, solverBack.IterSteps);
        // The binding is stored as the slider's InstanceGuid, and the same Guid must come back
        // after the round trip.
        Assert.Equal(new[] { slider.InstanceGuid }, solverBack.BoundSliderGuids);
        Assert.Equal(new[] { "taller" }, reopened.Objects.OfType<CynezaInputComponent>().Single().History);
    }
}
