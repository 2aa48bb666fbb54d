/*
 * Toggles the Cyneza panel on Windows: each run closes it when visible and opens it otherwise.
 */
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace ZenveVik.Commands
{
    public class CynezaPanelCommand : Command
    {
        public override string EnglishName => "CynezaPanel";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // On other platforms it only prints a notice, yet still returns success.
            if (!Rhino.Runtime.HostUtils.RunningOnWindows)
            {
                RhinoApp.WriteLine("Cyneza is Windows-only.");
                return Result.Success;
            }

            var id = typeof(CynezaPanel).GUID;
            if (Panels.IsPanelVisible(id))
                Panels.ClosePanel(id);
            else
                Panels.OpenPanel(id);
            return Result.Success;
        }
    }
}
