/*
 * Tells Grasshopper how to list this plug-in assembly: its display name, its description and a
 * fixed Guid that identifies it.
 */
using System;
using Grasshopper.Kernel;

namespace WelteTo;

/// <summary>How Grasshopper finds and names this plug-in.</summary>
public class WelteToInfo : GH_AssemblyInfo
{
    public override string Name => "Cyneza";
    public override string Description => "Cyneza components: sign in, pick a deployed workflow, and run it or let it drive sliders from the canvas.";
    public override Guid Id => new("a1b2c3d4-00ff-4000-8000-0000000000ff");
}
