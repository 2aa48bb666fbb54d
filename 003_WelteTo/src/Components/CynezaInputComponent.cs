/*
 * Keeps a prompt typed on the canvas, outputs it as the single Prompt value, and on an explicit
 * send triggers the wired solver or run components one time. Send trims the text, records it in a
 * history capped at MaxHistory entries, sets a one-shot flag and expires the solution.
 * SolveInstance always outputs the current text, but only the solve that sees the flag schedules a
 * follow-up pass that asks each downstream solver or run component to execute. HistoryUp and
 * HistoryDown move a cursor through the history, where -1 means not browsing. Write and Read
 * persist the text and history, and the context menu lists recent prompts newest first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel;
using GH_IO.Serialization;
using WelteTo.Canvas;

namespace WelteTo.Components
{
    /// <summary>
    /// On-canvas text field: type a prompt and press <b>Send</b>. Outputs a <see cref="string"/> Prompt, which is then routed into the wired <see cref="CynezaSolverComponent"/>
    /// or <see cref="CynezaRunComponent"/> a single time (one message per send — not a chat). Replace the text and press Send again for further prompts.
    /// </summary>
    public class CynezaInputComponent : GH_Component
    {
        /// <summary>
        /// Set by Send and cleared by the next SolveInstance, so recipients are triggered once per
        /// send and not on recomputes caused by anything else.
        /// </summary>
        private bool _sendRequested;
        private string _currentMessage = "";
        private readonly List<string> _history = new List<string>();
        /// <summary>
        /// Cursor into _history while browsing; -1 means not browsing, so the next HistoryUp starts
        /// from the newest entry.
        /// </summary>
        private int _historyIndex = -1;
        private const int MaxHistory = 50;

        internal string CurrentMessage
        {
            get => _currentMessage;
            // Null is stored as empty so later Trim and IsNullOrWhiteSpace calls never see null.
            set => _currentMessage = value ?? "";
        }

        internal IReadOnlyList<string> History => _history;
        internal int HistoryIndex => _historyIndex;

        internal void HistoryUp()
        {
            if (_history.Count == 0) return;
            // Entering browse mode starts one past the end so the decrement below lands on the
            // newest entry; with 3 entries the index goes 3 then 2.
            if (_historyIndex < 0)
                _historyIndex = _history.Count;
            // At index 0 the oldest entry is already shown, so further Up presses change nothing.
            if (_historyIndex > 0)
            {
                _historyIndex--;
                _currentMessage = _history[_historyIndex];
            }
        }

        internal void HistoryDown()
        {
            // Down only works while browsing; with the cursor at -1 it does nothing.
            if (_history.Count == 0 || _historyIndex < 0) return;
            if (_historyIndex < _history.Count - 1)
            {
                _historyIndex++;
                _currentMessage = _history[_historyIndex];
            }
            else
            {
                // Stepping past the newest entry leaves browse mode and empties the field.
                _historyIndex = -1;
                _currentMessage = "";
            }
        }

        public CynezaInputComponent()
            : base("Cyneza Prompt Input", "VPrompt",
                  "On-canvas text field: type a prompt and press Send. Outputs Prompt text and triggers a wired Cyneza Solver or Run (not a chat — one message per send).",
                  "Cyneza", "Run") { }

        public override void CreateAttributes()
        {
            m_attributes = new CynezaChatAttributes(this);
        }

        public override TimeSpan ProcessorTime => TimeSpan.Zero;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // no inputs — value is typed/clicked directly on canvas
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Prompt", "P", "The text sent to the wired Cyneza Solver or Run.", GH_ParamAccess.item);
        }

        internal void Send()
        {
            // Whitespace-only text is ignored: no history entry, no output change, no trigger.
            if (string.IsNullOrWhiteSpace(_currentMessage)) return;
            string trimmed = _currentMessage.Trim();
            // Only a prompt that differs from the latest entry is added, so sending the same text
            // twice keeps one entry; equal entries further back are kept.
            if (_history.Count == 0 || _history[_history.Count - 1] != trimmed)
            {
                _history.Add(trimmed);
                // Once the count exceeds 50 the oldest entry is dropped, keeping the list at
                // MaxHistory.
                if (_history.Count > MaxHistory) _history.RemoveAt(0);
            }
            _historyIndex = -1;
            _sendRequested = true;
            // The output and the downstream trigger both happen in the solve this expiry causes;
            // the output carries the untrimmed field text while the history holds the trimmed
            // form.
            ExpireSolution(recompute: true);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Output is set before the flag check, so every solve publishes the current text even
            // when nothing is triggered.
            DA.SetData(0, _currentMessage);
            if (!_sendRequested) return;
            _sendRequested = false;
            TriggerDownstreamSolversAndRuns();
        }

        /// <summary>Schedules execution of any downstream <see cref="CynezaSolverComponent"/> / <see cref="CynezaRunComponent"/> after this component's solution pass completes.</summary>
        private void TriggerDownstreamSolversAndRuns()
        {
            IGH_Param outParam = Params.Output.FirstOrDefault();
            if (outParam == null) return;

            var recipients = outParam.Recipients.ToList();
            if (recipients.Count == 0) return;

            GH_Document doc = OnPingDocument();
            if (doc == null) return;

            // Recipients are triggered through a scheduled solution 50 ms later instead of being
            // expired in the middle of the running solution; the callback runs before that next
            // pass.
            doc.ScheduleSolution(50, d =>
            {
                foreach (IGH_Param recipient in recipients)
                {
                    // Each recipient is an input parameter; its top-level attributes give the
                    // owning component, and a parameter without attributes is skipped.
                    IGH_DocumentObject recipientObj = recipient.Attributes?.GetTopLevel?.DocObject;
                    if (recipientObj is CynezaSolverComponent solver)
                        solver.RequestRun();
                    else if (recipientObj is CynezaRunComponent run)
                        run.RequestRunFromPromptInput();
                }
            });
        }

        public override bool Write(GH_IWriter writer)
        {
            // History is stored as a count plus one keyed string per index, which Read reverses.
            writer.SetString("cyneza_chatMsg", _currentMessage);
            writer.SetInt32("cyneza_chatHistCount", _history.Count);
            for (int i = 0; i < _history.Count; i++)
                writer.SetString("cyneza_chatHist_" + i, _history[i]);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            if (reader.ItemExists("cyneza_chatMsg"))
                _currentMessage = reader.GetString("cyneza_chatMsg");
            _history.Clear();
            if (reader.ItemExists("cyneza_chatHistCount"))
            {
                int count = reader.GetInt32("cyneza_chatHistCount");
                // Each index below the stored count is read; an absent key is skipped instead of
                // leaving a gap.
                for (int i = 0; i < count; i++)
                {
                    string key = "cyneza_chatHist_" + i;
                    if (reader.ItemExists(key))
                        _history.Add(reader.GetString(key));
                }
            }
            // Loading always leaves browse mode, whatever cursor was active when the file was
            // saved.
            _historyIndex = -1;
            return base.Read(reader);
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            if (_history.Count == 0) return;

            menu.Items.Add(new ToolStripSeparator());
            var historyMenu = new ToolStripMenuItem("Recent prompts");
            // Entries are listed newest first; Tag keeps the index into _history for the click
            // handler.
            for (int i = _history.Count - 1; i >= 0; i--)
            {
                string prompt = _history[i];
                // A prompt over 80 characters becomes its first 77 plus "..." (80 in total); line
                // breaks become spaces to keep a one-line label.
                string label = prompt.Length > 80 ? prompt.Substring(0, 77) + "..." : prompt;
                label = label.Replace('\n', ' ').Replace('\r', ' ');
                var item = new ToolStripMenuItem(label);
                item.Tag = i;
                item.Click += OnHistoryItemClick;
                historyMenu.DropDownItems.Add(item);
            }
            var clearItem = new ToolStripMenuItem("Clear recent prompts");
            // Clearing empties the history and leaves browse mode but keeps the current text.
            clearItem.Click += (_, __) => { _history.Clear(); _historyIndex = -1; };
            historyMenu.DropDownItems.Add(new ToolStripSeparator());
            historyMenu.DropDownItems.Add(clearItem);
            menu.Items.Add(historyMenu);
        }

        private void OnHistoryItemClick(object sender, System.EventArgs e)
        {
            if (!(sender is ToolStripMenuItem item)) return;
            if (!(item.Tag is int index)) return;
            // An index outside the current list is ignored.
            if (index < 0 || index >= _history.Count) return;
            _currentMessage = _history[index];
            // The cursor moves to the chosen entry so Up and Down continue from there; expiring
            // only refreshes the output because _sendRequested is not set.
            _historyIndex = index;
            ExpireSolution(recompute: true);
        }

        protected override Bitmap Icon => CynezaIcons.RunIcon;

        public override Guid ComponentGuid => new Guid("a1b2c3d4-000a-4000-8000-00000000000a");
    }
}
