using Grasshopper.Kernel.Types;

namespace WelteTo.Types;

/// <summary>A <see cref="CynezaWorkflow"/> as Grasshopper data; a panel shows it by its name.</summary>
public class GH_CynezaWorkflow : GH_Goo<CynezaWorkflow>
{
    public GH_CynezaWorkflow(CynezaWorkflow wf) : base(wf) { }

    public override string ToString() => Value?.WorkflowName ?? "";
}
