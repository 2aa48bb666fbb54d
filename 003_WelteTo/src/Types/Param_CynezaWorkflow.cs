using System;
using Grasshopper.Kernel;

namespace WelteTo.Types;

/// <summary>Carries Cyneza workflows from Account to Select Workflow, and from there to Run or Solver.</summary>
public class Param_CynezaWorkflow : GH_Param<GH_CynezaWorkflow>
{
    public Param_CynezaWorkflow() : base("Cyneza Workflow", "Wf", "Cyneza", "Account") { }

    /// <summary>The id CynezaCanvasBranding looks for as the Cyneza workflow object.</summary>
    public override Guid ComponentGuid => new("d4e5f6a7-b8c9-0123-def0-456789abcdef");
}
