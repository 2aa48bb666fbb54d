using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

namespace WelteTo.Types;

/// <summary>
/// Text naming the Rhino viewport(s) to capture: "none", empty for the active view, "all", or names separated by
/// commas.
/// </summary>
public class Param_Viewport : GH_PersistentParam<GH_String>
{
    public Param_Viewport() : base("Viewport", "Vp", "Cyneza", "Run") { }

    public override Guid ComponentGuid => new("a1b2c3d4-000b-4000-8000-00000000000b");
}
