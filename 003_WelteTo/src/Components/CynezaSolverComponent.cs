/*
 * Drives a Grasshopper model from a natural-language goal by sending the bound sliders, metrics,
 * prompt and viewport images to a remote workflow, then writing the suggested values back onto the
 * sliders, for one or more steps. SolveInstance starts a run when Run turns true, when the canvas
 * button asks, or when the solver bar holds a prompt. StartIterationApiCall captures viewports on
 * the calling thread, then uploads and calls the API on a background task. The reply is applied
 * through the document editor's BeginInvoke, which records history, sets sliders and expires the
 * solution. After that expiry the next SolveInstance goes to HandleNextIterationStep, which reads
 * fresh metrics and starts the next call, until the step count, time limit, stop request or a done
 * signal ends the run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Cyneza.Common;
using WelteTo.SolverBar;
using WelteTo.Types;

namespace WelteTo.Components;

/// <summary>
/// One instance holds all run state; the Grasshopper solve cycle is the loop driver, alternating
/// between a background API call and a recompute of the model.
/// </summary>
public class CynezaSolverComponent : GH_Component
{
    /// <summary>
    /// WaitingForApi covers the background call in flight; WaitingForRecompute is set after values
    /// are applied, so the following solve continues the run instead of treating inputs as a new
    /// request.
    /// </summary>
    private enum IterState { Idle, WaitingForApi, WaitingForRecompute }

    internal IReadOnlyList<Guid> BoundSliderGuids => _boundSliderGuids;
    /// <summary>
    /// The flag is consumed once by the next SolveInstance, where it counts like a rising edge of
    /// Run.
    /// </summary>
    internal void RequestRun() { _runRequestedByButton = true; ExpireSolution(true); }
    /// <summary>
    /// Adds only when absent, so the list has no duplicates and keeps binding order; that order
    /// fixes the order of request parameters and of Suggested values.
    /// </summary>
    internal void AddBoundSlider(Guid guid) { if (!_boundSliderGuids.Contains(guid)) _boundSliderGuids.Add(guid); }
    internal void RemoveBoundSlider(Guid guid) { _boundSliderGuids.Remove(guid); }
    internal void ClearBoundSliders() => _boundSliderGuids.Clear();

    /// <summary>
    /// True from StartIterationApiCall until a result or fault is applied on the UI thread; a run
    /// request arriving meanwhile only gets the loading status.
    /// </summary>
    private bool _isExecuting;
    /// <summary>
    /// These cached fields let any solve without a run request replay the last reply's outputs
    /// unchanged.
    /// </summary>
    private bool _hasLastResult;
    private string _lastResult = "";
    private bool _lastSuccess;
    private List<double> _lastSuggestedValues = [];
    private List<string> _lastParameterNames = [];
    private List<SliderInfo> _lastSliderInfos = [];
    private int _lastStatusCode;
    private string _lastError = "";
    /// <summary>
    /// Slider values taken when a run starts, not at later steps, so UndoLastRun restores the state
    /// before the whole run.
    /// </summary>
    private List<double> _preRunValues = [];
    private bool _hasPreRunValues;

    // Iteration state
    private IterState _iterationState;
    private int _currentStep;
    private int _targetSteps;
    private string _iterationPrompt = "";
    private string _iterationViewportInput = "";
    /// <summary>
    /// Bar attachments captured at run start and resent with every step of that run.
    /// </summary>
    private List<string> _iterationBarFilePaths = [];
    private CynezaWorkflow _iterationWorkflow;
    /// <summary>
    /// One record per completed step, appended on the UI thread; sent as context with each request,
    /// written to the History output, and cleared when a new run starts.
    /// </summary>
    private List<StepRecord> _stepHistory = [];
    private bool _stopRequested;
    private readonly List<Guid> _boundSliderGuids = [];
    /// <summary>
    /// UTC start of the run; HandleNextIterationStep compares the elapsed seconds against
    /// _iterMaxTime.
    /// </summary>
    private DateTime _iterationStart;
    private bool _runRequestedByButton;
    /// <summary>
    /// Previous Run value, so only a false-to-true change starts a run and a Run input left at true
    /// does not restart on every recompute.
    /// </summary>
    private bool _runWasTrue;

    internal struct SliderInfo { public string Name; public double Value; public double Min; public double Max; public int Decimals; }

    /// <summary>
    /// Output keeps the raw reply text; it is parsed back into JSON when history is serialized or
    /// resent.
    /// </summary>
    private struct StepRecord
    {
        public int Step;
        public Dictionary<string, object> Input;
        public string Output;
        public List<double> Metrics;
    }

    public CynezaSolverComponent()
        : base("Cyneza Solver", "CynezaSolver", "Drive a parametric model with natural language. Iterates client-side: each step captures a fresh viewport, reads updated metrics, and sends a new request so the agent sees real feedback.", "Cyneza", "Run")
    {
    }

    public override void CreateAttributes()
    {
        // Installs the custom canvas attributes and makes sure the solver bar is attached to the
        // document editor.
        Attributes = new Canvas.CynezaComponentAttributes(this);
        CynezaSolverBar.EnsureAttachedToDocumentEditor();
    }

    public override TimeSpan ProcessorTime => TimeSpan.Zero;

    internal bool IsExecuting => _isExecuting;
    internal bool HasPreRunValues => _hasPreRunValues;
    internal int CurrentStep => _currentStep;
    internal int TotalStepsTarget => _targetSteps;

    private int _iterSteps = 5;
    private int _iterMaxTime = 120;
    /// <summary>
    /// Setters clamp: IterSteps is at least 1 and IterMaxTime at least 10 seconds, so assigning 0
    /// to either gives 1 or 10.
    /// </summary>
    internal int IterSteps { get => _iterSteps; set => _iterSteps = Math.Max(1, value); }
    internal int IterMaxTime { get => _iterMaxTime; set => _iterMaxTime = Math.Max(10, value); }
    /// <summary>
    /// The step counter appears only when more than one step is targeted, e.g. "Running… step 2/5".
    /// </summary>
    internal string LoadingStatusText => _targetSteps > 1
        ? $"Running… step {_currentStep}/{_targetSteps}"
        : "Running…";

    /// <summary>
    /// Restores bound slider GUIDs in saved order from keys BoundSlider_0 up to the stored count,
    /// matching the layout Write produces.
    /// </summary>
    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        _boundSliderGuids.Clear();
        var count = reader.GetInt32("BoundSliderCount");
        for (var i = 0; i < count; i++)
        {
            var guid = reader.GetGuid($"BoundSlider_{i}");
            _boundSliderGuids.Add(guid);
        }
        // Iteration settings are read only when present, so a document without them keeps the
        // defaults of 5 steps and 120 seconds.
        if (reader.ItemExists("IterSteps"))
            _iterSteps = reader.GetInt32("IterSteps");
        if (reader.ItemExists("IterMaxTime"))
            _iterMaxTime = reader.GetInt32("IterMaxTime");
        return base.Read(reader);
    }

    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        // Writes the count first, then each GUID under its index, the layout Read expects.
        writer.SetInt32("BoundSliderCount", _boundSliderGuids.Count);
        for (var i = 0; i < _boundSliderGuids.Count; i++)
        {
            writer.SetGuid($"BoundSlider_{i}", _boundSliderGuids[i]);
        }
        writer.SetInt32("IterSteps", _iterSteps);
        writer.SetInt32("IterMaxTime", _iterMaxTime);
        return base.Write(writer);
    }

    protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        // Offered only while a run is active and no stop is pending; the flag does not cancel a
        // call in flight but is checked when its result is applied and at the next recompute.
        if (_iterationState != IterState.Idle && !_stopRequested)
        {
            Menu_AppendItem(menu, $"Stop iteration (step {_currentStep}/{_targetSteps})", (_, _) =>
            {
                _stopRequested = true;
            });
            Menu_AppendSeparator(menu);
        }
        // Undo is offered only while a pre-run snapshot with at least one value exists.
        if (_hasPreRunValues && _preRunValues.Count > 0)
        {
            Menu_AppendItem(menu, "Undo last run", (_, _) => UndoLastRun());
            Menu_AppendSeparator(menu);
        }
        if (_boundSliderGuids.Count > 0)
        {
            Menu_AppendSeparator(menu);
            // Clears all bindings and recomputes; later runs then send no parameters and get no
            // suggestions back.
            Menu_AppendItem(menu, "Disconnect all sliders", (_, _) =>
            {
                _boundSliderGuids.Clear();
                ExpireSolution(true);
            });
        }
    }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddParameter(new Param_CynezaWorkflow(), "Workflow", "Wf", "Cyneza workflow that interprets your prompt and suggests parameter values. Connect from Cyneza Select Workflow.", GH_ParamAccess.item);
        pManager.AddTextParameter("Prompt", "P", "What you want the model to do, in plain language (e.g. \"smoother mesh\", \"taller tower\")", GH_ParamAccess.item, "");
        pManager.AddParameter(new Param_Viewport(), "Viewport", "Vp", "Which Rhino viewport(s) to capture. Empty = active view, \"none\" = skip, \"all\" = every viewport, or name(s) comma-separated", GH_ParamAccess.item);
        // Only Viewport and Metrics are optional; Prompt and Run have defaults instead.
        pManager[2].Optional = true;
        pManager.AddNumberParameter("Metrics", "M", "GH-computed values (area, cost, load, etc.) sent alongside parameters so the workflow reasons about outcomes", GH_ParamAccess.list);
        pManager[3].Optional = true;
        pManager.AddBooleanParameter("Run", "Run", "Set to True to execute the solver", GH_ParamAccess.item, false);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddNumberParameter("Suggested", "Suggested", "Suggested parameter values, in the same order as the connected sliders", GH_ParamAccess.list);
        pManager.AddTextParameter("Result", "Result", "Full workflow response (JSON or text)", GH_ParamAccess.item);
        pManager.AddTextParameter("Status", "Status", "OK or Error with code", GH_ParamAccess.item);
        pManager.AddTextParameter("History", "History", "Full iteration history as JSON: [{step, input, output, metrics}, ...]", GH_ParamAccess.item);
    }

    /// <summary>
    /// Examples: success with 200 gives "OK (200)"; failure with 500 and blank error gives "Error
    /// (500)"; with error "timeout" it gives "Error (500): timeout".
    /// </summary>
    private static string FormatRunResult(bool success, int statusCode, string? error)
    {
        if (!success)
        {
            return string.IsNullOrWhiteSpace(error)
                ? $"Error ({statusCode})"
                : $"Error ({statusCode}): {error}";
        }
        return $"OK ({statusCode})";
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // While a run waits for the model to recompute, the solve belongs to that run: Run and the
        // bar are not read and no new run can start here.
        if (_iterationState == IterState.WaitingForRecompute)
        {
            HandleNextIterationStep(DA);
            return;
        }

        GH_CynezaWorkflow? workflowGoo = null;
        string? prompt = null;
        string? viewportInput = null;
        var metrics = new List<double>();

        // Without a workflow nothing else is read, so _runWasTrue keeps its previous value.
        if (!DA.GetData(0, ref workflowGoo) || workflowGoo == null)
        {
            SetOutputs(DA, null, "", "Error (0): Connect a Cyneza Workflow from Cyneza Select Workflow.");
            return;
        }

        DA.GetData(1, ref prompt);
        DA.GetData(2, ref viewportInput);
        DA.GetDataList(3, metrics);
        var runValue = false;
        DA.GetData(4, ref runValue);
        // Example: Run true on two consecutive solves gives a rising edge on the first (previous
        // false) and none on the second.
        var runRisingEdge = runValue && !_runWasTrue;
        _runWasTrue = runValue;
        var runRequested = runRisingEdge || _runRequestedByButton;
        if (_runRequestedByButton)
            _runRequestedByButton = false;

        // Pick up requests from the solver bar
        var barRequest = CynezaSolverBarState.GetAndClearPendingRequest();
        var barFilePaths = CynezaSolverBarState.GetAndClearPendingFilePaths();
        if (!runRequested && !string.IsNullOrWhiteSpace(barRequest))
        {
            runRequested = true;
            prompt = (barRequest ?? "").Trim();
        }
        var workflow = workflowGoo.Value;
        // No request: replay the cached reply if one exists, else show loading while a call runs,
        // else a hint.
        if (!runRequested)
        {
            if (_hasLastResult)
            {
                SetOutputs(DA, _lastSuggestedValues, _lastResult, FormatRunResult(_lastSuccess, _lastStatusCode, _lastError));
                return;
            }
            if (_isExecuting)
            {
                SetOutputs(DA, null, "", LoadingStatusText);
                return;
            }
            SetOutputs(DA, null, "", "Set Run to True or submit a prompt from the bar.");
            return;
        }

        // Workflow validity is checked only when a run is actually requested.
        if (!workflow.IsValid)
        {
            SetOutputs(DA, null, "", "Error (0): Workflow invalid. Connect Cyneza Account → Cyneza Select Workflow and select a workflow.");
            return;
        }
        // A request arriving while a call is in flight is dropped, not queued.
        if (_isExecuting)
        {
            SetOutputs(DA, null, "", LoadingStatusText);
            return;
        }

        // The snapshot fixes three things for the whole run: the undo values, the slider infos
        // used to fill missing values, and the names used as keys when parsing replies.
        var bound = GetBoundSliderInfos();
        _preRunValues = [.. bound.Select(s => s.Value)];
        _hasPreRunValues = _preRunValues.Count > 0;
        _lastSliderInfos = new List<SliderInfo>(bound);
        // Set only at run start, so replies at later steps are still parsed against the first
        // step's names even if a slider is renamed mid-run.
        _lastParameterNames = bound.Select(s => s.Name).ToList();

        // Start iteration loop (always — even single step uses client-side capture)
        _currentStep = 1;
        _targetSteps = _iterSteps;
        _iterationPrompt = prompt ?? "";
        _iterationViewportInput = viewportInput ?? "";
        _iterationBarFilePaths = barFilePaths;
        _iterationWorkflow = workflow;
        _stopRequested = false;
        _iterationStart = DateTime.UtcNow;
        _stepHistory.Clear();

        // State is set before the call starts so any solve triggered meanwhile sees an active run.
        _iterationState = IterState.WaitingForApi;
        StartIterationApiCall(bound, metrics);
        SetOutputs(DA, null, "", LoadingStatusText);
    }

    /// <summary>
    /// Called after each recompute. Reads new metrics, captures viewport,
    /// and starts the next API call if iteration should continue.
    /// </summary>
    private void HandleNextIterationStep(IGH_DataAccess DA)
    {
        // Ends the run on a stop request, on reaching the step target, or past the time limit;
        // e.g. with 5 steps and 120 s, a recompute after step 5 ends it, as does one after 130 s
        // at step 2. The time is checked only here, so a call already running is not cut short.
        if (_stopRequested || _currentStep >= _targetSteps || (DateTime.UtcNow - _iterationStart).TotalSeconds > _iterMaxTime)
        {
            _iterationState = IterState.Idle;
            _isExecuting = false;
            if (_hasLastResult)
                SetOutputs(DA, _lastSuggestedValues, _lastResult, FormatRunResult(_lastSuccess, _lastStatusCode, _lastError));
            else
                SetOutputs(DA, null, "", "Iteration stopped.");
            return;
        }

        // Re-read sliders — user may have adjusted via suggestion chips
        var bound = GetBoundSliderInfos();
        // Values now include those applied from the previous reply, already clamped to each
        // slider's range.
        _lastSliderInfos = new List<SliderInfo>(bound);

        // Read updated metrics from Grasshopper
        var metrics = new List<double>();
        // Metrics are read after the recompute caused by the new slider values, which is the
        // feedback the next request carries.
        DA.GetDataList(3, metrics);

        // Incremented before the call so the request and its history record carry the new step
        // number.
        _currentStep++;
        _iterationState = IterState.WaitingForApi;
        StartIterationApiCall(bound, metrics);
        SetOutputs(DA, null, "", LoadingStatusText);
    }

    /// <summary>
    /// Captures viewport, builds request with all iteration-so-far context,
    /// and fires the API call on a background thread. Results feed back into
    /// the normal Grasshopper solution cycle.
    /// </summary>
    private void StartIterationApiCall(List<SliderInfo> sliderInfos, List<double> metrics)
    {
        // Client-side viewport capture as JPEG
        var viewportCaptures = CynezaViewportCapture.CaptureViewports(_iterationViewportInput, 1024, 768);

        var executeUrl = $"{_iterationWorkflow.BaseUrl}/api/workflows/{_iterationWorkflow.WorkflowId.Trim()}/execute";
        var baseUrl = _iterationWorkflow.BaseUrl;
        var apiKey = _iterationWorkflow.ApiKey;
        var workflowId = _iterationWorkflow.WorkflowId.Trim();
        // Fields are copied to locals so the background task builds its request from the values of
        // this step.
        var stepAtCall = _currentStep; // snapshot for history record
        // Snapshot all iteration state for the background thread
        var prompt = _iterationPrompt;
        var barFilePaths = _iterationBarFilePaths;
        var totalSteps = _targetSteps;
        var history = _stepHistory;

        // Set before the task starts so a solve triggered in between reports the run as busy.
        _isExecuting = true;

        Task.Run(async () =>
        {
            // Upload viewport JPEGs directly
            var uploadedFiles = new List<Dictionary<string, object>>();
            string? viewportUrl = null; // first viewport URL or data URI for agent context

            // Each capture is decoded to a temporary JPEG, uploaded, and the file deleted; any
            // failure is swallowed and leaves url null, which selects the data URI fallback below.
            foreach (var (name, base64) in viewportCaptures)
            {
                string? url = null;
                var tempPath = Path.Combine(Path.GetTempPath(), $"cyneza_vp_{Guid.NewGuid():N}.jpg");
                try
                {
                    var bytes = Convert.FromBase64String(base64);
                    File.WriteAllBytes(tempPath, bytes);
                    url = await CynezaApi.UploadFileAsync(baseUrl, tempPath, "image/jpeg", workflowId).ConfigureAwait(false);
                }
                catch { }
                finally
                {
                    try { File.Delete(tempPath); } catch { }
                }

                // The first viewport to yield a URL or data URI becomes viewportUrl; later ones
                // only add file entries.
                if (!string.IsNullOrEmpty(url))
                {
                    viewportUrl ??= url;
                    uploadedFiles.Add(new Dictionary<string, object>
                    {
                        ["name"] = $"viewport_{name}.jpg",
                        ["url"] = url,
                        ["type"] = "image/jpeg",
                        ["size"] = 0,
                    });
                }
                else
                {
                    // Fallback: data URI directly in request body
                    var dataUri = $"data:image/jpeg;base64,{base64}";
                    viewportUrl ??= dataUri;
                    uploadedFiles.Add(CynezaFileHelper.CreateFileEntry($"viewport_{name}.jpg", dataUri, "image/jpeg"));
                }
            }

            // Built on the background thread; history here is the same list the UI thread appends
            // to in applyResult.
            var requestBody = BuildRequestBody(
                prompt, sliderInfos, barFilePaths, metrics,
                stepAtCall, totalSteps, history,
                uploadedFiles, viewportUrl);

            (bool Success, string Result, int StatusCode, string Error) result = await CynezaApi.ExecuteAsync(
                executeUrl, apiKey, requestBody).ConfigureAwait(false);

            // Extract fresh sliders for the agent's response (same order as input)
            var suggestedList = ExtractSuggestedValuesInOrder(result.Result ?? "", _lastParameterNames, _lastSliderInfos);
            var agentDone = DetectDoneSignal(result.Result ?? "");

            // Runs on the UI thread when the editor exists, so slider edits and ExpireSolution
            // happen on Grasshopper's thread.
            Action applyResult = () =>
            {
                _lastSuccess = result.Success;
                _lastResult = result.Result ?? "";
                _lastSuggestedValues = suggestedList;
                _lastStatusCode = result.StatusCode;
                _lastError = result.Error ?? "";
                _hasLastResult = true;

                // Records the goal and the slider values sent at this step; metrics are stored
                // beside it in the StepRecord.
                var inputRecord = new Dictionary<string, object>
                {
                    ["goal"] = _iterationPrompt,
                    ["parameters"] = sliderInfos.Select(s => (object)new Dictionary<string, object>
                    {
                        ["name"] = s.Name, ["value"] = s.Value, ["min"] = s.Min, ["max"] = s.Max,
                    }).ToList(),
                };

                _stepHistory.Add(new StepRecord
                {
                    Step = stepAtCall,
                    Input = inputRecord,
                    Output = result.Result ?? "",
                    Metrics = new List<double>(metrics),
                });

                // Stop check: agent signals done, or max reached, or user stopped.
                // Agents that reply with no new parameters leave suggestedList empty — still apply history
                // so the sequence can finish; do not force more steps just because parse failed.
                var shouldIterate = result.Success
                    && suggestedList.Count > 0
                    && !agentDone
                    && !_stopRequested
                    && stepAtCall < _targetSteps;

                // Values are applied even on the final step, so the last successful suggestion
                // always lands on the sliders.
                if (result.Success && suggestedList.Count > 0)
                {
                    ApplySuggestedValuesToSliders(suggestedList);
                }

                if (shouldIterate)
                {
                    // Wait for GH to recompute with new slider values, then read new metrics
                    _iterationState = IterState.WaitingForRecompute;
                    // Cleared so the coming recompute is not reported busy; the state routes that
                    // solve to HandleNextIterationStep.
                    _isExecuting = false;
                    ExpireSolution(true);
                }
                else
                {
                    // Back to Idle; the recompute then finds no new request and replays the cached
                    // reply through the not-requested branch.
                    _iterationState = IterState.Idle;
                    _isExecuting = false;
                    ExpireSolution(true);
                }
                // Refreshes the component's layout so its drawn state follows the new step or end
                // of run.
                Attributes?.ExpireLayout();
            };

            // Without a live editor the result is applied directly on the background thread.
            var editor = Grasshopper.Instances.DocumentEditor;
            if (editor != null && !editor.IsDisposed)
                editor.BeginInvoke(applyResult);
            else
                applyResult();
        }).ContinueWith(t =>
        {
            // A step that failed before its result was applied ends the run with its error, so
            // later runs are not refused as busy.
            Action applyFault = () =>
            {
                _lastSuccess = false;
                _lastResult = "";
                _lastSuggestedValues = [];
                _lastStatusCode = 0;
                // The base exception's message becomes the error, so Status reads "Error (0):
                // message".
                _lastError = t.Exception?.GetBaseException().Message ?? "";
                _hasLastResult = true;
                _iterationState = IterState.Idle;
                _isExecuting = false;
                ExpireSolution(true);
            };
            var editor = Grasshopper.Instances.DocumentEditor;
            if (editor != null && !editor.IsDisposed)
                editor.BeginInvoke(applyFault);
            else
                applyFault();
        }, TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Restores the snapshot once, then clears it and the cached reply, so the outputs fall back to
    /// the hint text after the recompute.
    /// </summary>
    internal void UndoLastRun()
    {
        if (!_hasPreRunValues || _preRunValues.Count == 0) return;
        ApplySuggestedValuesToSliders(_preRunValues);
        _hasPreRunValues = false;
        _hasLastResult = false;
        ExpireSolution(true);
    }

    /// <summary>
    /// Always writes all four outputs; History comes from _stepHistory even when suggested is null,
    /// so it stays visible during loading.
    /// </summary>
    private void SetOutputs(IGH_DataAccess DA, IList<double>? suggested, string result, string status)
    {
        DA.SetDataList(0, suggested ?? new List<double>());
        DA.SetData(1, result);
        DA.SetData(2, status);
        DA.SetData(3, SerializeHistory());
    }

    /// <summary>
    /// Re-parses each stored Output so JSON replies nest as structured values instead of escaped
    /// strings; text that fails to parse is kept as is, and an empty history gives "[]".
    /// </summary>
    private string SerializeHistory()
    {
        if (_stepHistory.Count == 0) return "[]";
        var list = new List<Dictionary<string, object>>();
        foreach (var r in _stepHistory)
        {
            object? output;
            // A literal JSON null deserializes to null, which falls back to the raw string.
            try { output = JsonSerializer.Deserialize<object>(r.Output) ?? r.Output; }
            catch { output = r.Output; }
            list.Add(new Dictionary<string, object>
            {
                ["step"] = r.Step,
                ["input"] = r.Input,
                ["output"] = output,
                ["metrics"] = r.Metrics,
            });
        }
        return JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Returns an empty list without a document or bindings; bound GUIDs that are missing or not
    /// number sliders are skipped, so the result can be shorter than the binding list.
    /// </summary>
    private List<SliderInfo> GetBoundSliderInfos()
    {
        if (OnPingDocument() is not { } doc || _boundSliderGuids.Count == 0)
            return [];

        // Collect raw names from live objects (best-effort; skip missing)
        var rawNames = new List<string>();
        var liveSliders = new List<GH_NumberSlider>();
        foreach (var guid in _boundSliderGuids)
        {
            if (doc.FindObject(guid, true) is not GH_NumberSlider numSlider)
                continue;
            // A slider with a blank nickname is named "Param".
            var raw = !string.IsNullOrWhiteSpace(numSlider.NickName) ? numSlider.NickName : "Param";
            rawNames.Add(raw);
            liveSliders.Add(numSlider);
        }

        // Disambiguate duplicate names with suffixes (Speed 1, Speed 2)
        var counts = new Dictionary<string, int>();
        var disambiguated = new List<string>();
        foreach (var n in rawNames)
        {
            if (!counts.ContainsKey(n)) counts[n] = 0;
            counts[n]++;
        }
        var used = new Dictionary<string, int>();
        // Example: raw [Height, Width, Height] gives counts Height 2 and Width 1, producing
        // [Height 1, Width, Height 2].
        for (var i = 0; i < rawNames.Count; i++)
        {
            var raw = rawNames[i];
            if (counts[raw] > 1)
            {
                if (!used.ContainsKey(raw)) used[raw] = 1;
                disambiguated.Add($"{raw} {used[raw]}");
                used[raw]++;
            }
            else
            {
                disambiguated.Add(raw);
            }
        }

        var infos = new List<SliderInfo>();
        for (var i = 0; i < liveSliders.Count; i++)
        {
            var numSlider = liveSliders[i];
            // Slider values and bounds are decimals in Grasshopper and are converted to double for
            // the request.
            infos.Add(new SliderInfo
            {
                Name = disambiguated[i],
                Value = (double)numSlider.CurrentValue,
                Min = (double)numSlider.Slider.Minimum,
                Max = (double)numSlider.Slider.Maximum,
                Decimals = numSlider.Slider.DecimalPlaces,
            });
        }

        return infos;
    }

    /// <summary>
    /// Builds one flat JSON object: the prompt, each slider as a top-level name-to-value key, a
    /// parameters list with bounds and decimals, then metrics, step counts, viewport, history and
    /// files when present.
    /// </summary>
    private static string BuildRequestBody(
        string request,
        List<SliderInfo> sliders,
        List<string> filePaths,
        List<double>? metrics,
        int step = 1,
        int totalSteps = 1,
        List<StepRecord>? history = null,
        List<Dictionary<string, object>>? viewportFiles = null,
        string? viewportUrl = null)
    {
        var inputs = new Dictionary<string, object?> { ["request"] = request };
        foreach (var s in sliders)
            inputs[s.Name] = s.Value;

        var paramsList = new List<Dictionary<string, object>>();
        foreach (var s in sliders)
            paramsList.Add(new Dictionary<string, object>
            {
                ["name"] = s.Name, ["value"] = s.Value, ["min"] = s.Min, ["max"] = s.Max, ["decimals"] = s.Decimals,
            });
        inputs["parameters"] = paramsList;
        // Metrics are omitted when null or empty rather than sent as an empty array.
        if (metrics?.Count > 0)
            inputs["metrics"] = metrics;
        inputs["step"] = step;
        inputs["total_steps"] = totalSteps;
        if (!string.IsNullOrEmpty(viewportUrl))
            inputs["viewport"] = viewportUrl;

        // History is sent as structured data in inputs, not as a text summary in the prompt
        if (history != null && history.Count > 0)
        {
            var historyList = new List<Dictionary<string, object>>();
            foreach (var r in history)
            {
                object? output;
                try { output = JsonSerializer.Deserialize<object>(r.Output) ?? r.Output; }
                catch { output = r.Output; }
                historyList.Add(new Dictionary<string, object>
                {
                    ["step"] = r.Step,
                    ["input"] = r.Input,
                    ["output"] = output,
                    ["metrics"] = r.Metrics,
                });
            }
            inputs["history"] = historyList;
        }

        var files = new List<Dictionary<string, object>>();

        // Viewport JPEG files first
        if (viewportFiles != null)
            files.AddRange(viewportFiles);

        // Existing file params (if any)
        if (filePaths != null)
        {
            foreach (var path in filePaths)
            {
                var fileEntry = CynezaFileHelper.CreateFileEntryFromPath(path);
                if (fileEntry != null)
                    files.Add(fileEntry);
            }
        }

        // Examples: one non-viewport entry with a URL sends files as that string; two send an
        // array of both; entries without URLs send the full entry list, viewport entries included.
        if (files.Count > 0)
        {
            // Prefer inputs.files to be a URL (or an array of URLs) for remote files.
            // Skip viewport_* entries; the viewport is already sent via inputs.viewport.
            // Without any URLs, the full file entries are sent instead.
            var urlOnly = new List<string>();
            var otherFiles = 0;
            foreach (var e in files)
            {
                // Viewport entries are excluded from URL collapsing because inputs.viewport
                // already carries the first one. If only viewports exist, no files are sent.
                if (e.TryGetValue("name", out var n) && n is string ns && ns.StartsWith("viewport_", StringComparison.OrdinalIgnoreCase))
                    continue;
                otherFiles++;
                if (e.TryGetValue("url", out var u) && u is string us && !string.IsNullOrEmpty(us))
                    urlOnly.Add(us);
            }
            if (urlOnly.Count == 1)
                inputs["files"] = urlOnly[0];
            else if (urlOnly.Count > 1)
                inputs["files"] = urlOnly;
            else if (otherFiles > 0)
                inputs["files"] = files;
        }

        return JsonSerializer.Serialize(inputs);
    }

    /// <summary>
    /// Detect whether the agent result contains an explicit done/converged signal.
    /// Looks for a "done": true field at root or under a key ending in ".done".
    /// </summary>
    private static bool DetectDoneSignal(string resultRaw)
    {
        if (string.IsNullOrWhiteSpace(resultRaw)) return false;
        // The using declaration accepts a null document, which the next line handles.
        using var doc = OpenSolverResultJsonDocument(resultRaw, out var root);
        if (doc == null) return false;
        try
        {
            if (TryGetBoolPropertyInsensitive(root, "done", out var done) && done) return true;
            foreach (var prop in root.EnumerateObject())
            {
                if (prop.Name.EndsWith(".done", StringComparison.OrdinalIgnoreCase)
                    || prop.Name.Equals("done", StringComparison.OrdinalIgnoreCase))
                {
                    if (prop.Value.ValueKind == JsonValueKind.True) return true;
                    if (prop.Value.ValueKind == JsonValueKind.String && bool.TryParse(prop.Value.GetString(), out var bs) && bs) return true;
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Suggestions map by position onto bound sliders that still exist; each value is clamped to
    /// its slider's range before setting.
    /// </summary>
    private void ApplySuggestedValuesToSliders(List<double> suggested)
    {
        if (suggested.Count == 0) return;
        if (OnPingDocument() is not { } doc) return;

        // The document is disabled while sliders are set and re-enabled in finally even if a set
        // throws; each slider is only marked expired, and the caller's ExpireSolution(true)
        // triggers the recompute.
        doc.Enabled = false;
        try
        {
            // The suggested values are indexed by position among the live bound sliders, as
            // GetBoundSliderInfos built the request and the undo snapshot: it skips missing
            // sliders, so a missing slider consumes no index here either.
            var index = 0;
            foreach (var guid in _boundSliderGuids)
            {
                // Stops once suggestions run out, so sliders beyond them keep their values and
                // extra suggestions are ignored.
                if (index >= suggested.Count) break;
                if (doc.FindObject(guid, true) is not GH_NumberSlider numSlider)
                    continue;

                var v = suggested[index];
                var min = (double)numSlider.Slider.Minimum;
                var max = (double)numSlider.Slider.Maximum;
                // Example: slider range 0 to 10, suggestion 12.5 becomes 10 and -3 becomes 0.
                v = Math.Max(min, Math.Min(max, v));
                numSlider.SetSliderValue((decimal)v);
                numSlider.ExpireSolution(false);
                index++;
            }
        }
        finally
        {
            doc.Enabled = true;
        }
    }

    /// <summary>
    /// Array order matches <paramref name="parameterKeys"/> (MCP tool inputSchema / slider order).
    /// Accepts JSON number[], agent "parameters": { key: value }, or wrapped objects with "data" / "result" strings.
    /// </summary>
    private static List<double> ExtractSuggestedValuesInOrder(
        string resultRaw,
        List<string> parameterKeys,
        List<SliderInfo>? currentInfos = null)
    {
        // Any failure yields an empty list, which the caller treats as a reply with no new values.
        var ordered = new List<double>();
        // With no bound slider names nothing is extracted, even if the reply holds numbers.
        if (parameterKeys.Count == 0) return ordered;
        if (string.IsNullOrWhiteSpace(resultRaw)) return ordered;

        try
        {
            using var doc = OpenSolverResultJsonDocument(resultRaw, out var root);
            if (doc == null) return ordered;

            // A root array is taken as is: numeric items are kept in order, others skipped, and
            // its length is not checked against the key count.
            if (root.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in root.EnumerateArray())
                {
                    if (el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var d))
                        ordered.Add(d);
                }
                return ordered;
            }

            if (!TryResolveSolverParametersElement(root, parameterKeys, out var paramsEl))
                return ordered;

            if (paramsEl.ValueKind == JsonValueKind.String)
                return ExtractSuggestedFromParametersString(paramsEl.GetString(), parameterKeys, currentInfos);

            if (paramsEl.ValueKind == JsonValueKind.Object)
                return ExtractDoublesFromParametersObject(paramsEl, parameterKeys, currentInfos);
        }
        catch
        {
            // fall through
        }

        return ordered;
    }

    /// <summary>
    /// Outer envelopes: root text may be wrapped in tool-call XML, Markdown, or another JSON layer.
    /// Returns a document for the unwrapped solver payload when possible; caller must dispose when non-null.
    /// </summary>
    private static JsonDocument? OpenSolverResultJsonDocument(string raw, out JsonElement root)
    {
        // Peels up to 8 layers; e.g. {"result":"{\"parameters\":{\"h\":3}}"} unwraps the result
        // string on pass one, then pass two finds no wrapper key and returns that inner document.
        root = default;
        var textToParse = PickFirstParseableJsonText(raw);
        if (string.IsNullOrEmpty(textToParse)) return null;

        for (var guard = 0; guard < 8; guard++)
        {
            JsonDocument outer;
            try
            {
                outer = JsonDocument.Parse(textToParse);
            }
            catch
            {
                return null;
            }

            var outerRoot = outer.RootElement;
            string? inner = null;

            if (outerRoot.ValueKind == JsonValueKind.String)
                inner = PickInnerJsonTextForUnwrap(outerRoot.GetString()?.Trim());
            else if (outerRoot.ValueKind == JsonValueKind.Object)
            {
                // Wrapper keys are tried in this order; a string wrapper with no JSON inside is
                // skipped for the next key, and an object or array wrapper is taken as the next
                // layer.
                foreach (var wrap in new[] { "data", "result", "output", "response", "body" })
                {
                    if (!TryGetPropertyCaseInsensitive(outerRoot, wrap, out var w)) continue;
                    if (w.ValueKind == JsonValueKind.String)
                    {
                        inner = PickInnerJsonTextForUnwrap(w.GetString()?.Trim());
                        if (string.IsNullOrEmpty(inner)) continue;
                        break;
                    }

                    if (w.ValueKind == JsonValueKind.Object || w.ValueKind == JsonValueKind.Array)
                    {
                        inner = w.GetRawText();
                        break;
                    }
                }
            }

            // Stops unwrapping when no inner text is found or it equals the current text, which
            // prevents looping on the same layer; the caller owns the returned document.
            if (string.IsNullOrEmpty(inner) || string.Equals(inner, textToParse, StringComparison.Ordinal))
            {
                root = outerRoot;
                return outer;
            }

            outer.Dispose();
            textToParse = inner;
        }

        // Reaching this point means 8 layers were unwrapped without settling, and no document is
        // returned.
        return null;
    }

    /// <summary>
    /// Ordered unique candidates to try when locating the solver JSON (MCP often wraps or adds preamble).
    /// </summary>
    private static IEnumerable<string> EnumerateSolverJsonTextCandidates(string raw)
    {
        // Candidates are yielded lazily, so PickFirstParseableJsonText stops at the first that
        // parses; duplicates can appear when no fence was stripped.
        var trimmed = raw.Trim();
        if (trimmed.Length == 0)
            yield break;

        // Takes the body of each tag whose name contains "parameters", e.g.
        // <tool_parameters>…</tool_parameters>; the backreference requires the closing tag to
        // match the opening one.
        foreach (Match m in Regex.Matches(
                     trimmed,
                     @"<([a-zA-Z0-9_.-]*parameters[a-zA-Z0-9_.-]*)\s*>\s*([\s\S]*?)\s*</\1\s*>",
                     RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            if (m.Groups.Count <= 2) continue;
            var inner = m.Groups[2].Value.Trim();
            if (inner.Length > 0) yield return inner;
        }

        var fenceStripped = StripLeadingMarkdownJsonFence(trimmed);
        if (fenceStripped.Length > 0)
            yield return fenceStripped;

        yield return trimmed;

        var balanced = TryExtractBalancedJsonObject(trimmed);
        if (!string.IsNullOrEmpty(balanced))
            yield return balanced;

        if (fenceStripped != trimmed)
        {
            var fenceBalanced = TryExtractBalancedJsonObject(fenceStripped);
            if (!string.IsNullOrEmpty(fenceBalanced) && fenceBalanced != balanced)
                yield return fenceBalanced;
        }
    }

    /// <summary>
    /// Returns the text, not the parsed document, so callers parse it again.
    /// </summary>
    private static string? PickFirstParseableJsonText(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;

        foreach (var text in EnumerateSolverJsonTextCandidates(raw))
        {
            try
            {
                using var doc = JsonDocument.Parse(text);
                return text;
            }
            catch
            {
                // try next
            }
        }

        return null;
    }

    /// <summary>
    /// When unwrapping data/result/output envelopes, the next layer may contain preamble before a brace block.
    /// </summary>
    private static string? PickInnerJsonTextForUnwrap(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var t = s.Trim();
        if (t.StartsWith("{", StringComparison.Ordinal) || t.StartsWith("[", StringComparison.Ordinal))
            return t;
        return PickFirstParseableJsonText(t);
    }

    /// <summary>
    /// Handles a parameters value that is itself a JSON string, e.g. "parameters": "{\"h\": 3}",
    /// recursing for further string layers up to a depth of 6.
    /// </summary>
    private static List<double> ExtractSuggestedFromParametersString(
        string? raw,
        List<string> parameterKeys,
        List<SliderInfo>? currentInfos,
        int depth = 0)
    {
        var ordered = new List<double>();
        if (depth > 6 || string.IsNullOrWhiteSpace(raw)) return ordered;

        var t = raw.Trim();
        var fromCandidates = PickFirstParseableJsonText(t);
        var candidate = !string.IsNullOrEmpty(fromCandidates)
            ? fromCandidates
            : TryExtractBalancedJsonObject(t);
        if (string.IsNullOrEmpty(candidate)) return ordered;

        try
        {
            using var doc = JsonDocument.Parse(candidate);
            var el = doc.RootElement;
            if (el.ValueKind == JsonValueKind.Array)
            {
                foreach (var c in el.EnumerateArray())
                {
                    if (c.ValueKind == JsonValueKind.Number && c.TryGetDouble(out var d))
                        ordered.Add(d);
                }
                return ordered;
            }

            if (!TryResolveSolverParametersElement(el, parameterKeys, out var paramsEl))
                return ordered;

            if (paramsEl.ValueKind == JsonValueKind.Object)
                return ExtractDoublesFromParametersObject(paramsEl, parameterKeys, currentInfos);

            if (paramsEl.ValueKind == JsonValueKind.String)
                return ExtractSuggestedFromParametersString(paramsEl.GetString(), parameterKeys, currentInfos, depth + 1);
        }
        catch
        {
            // ignore
        }

        return ordered;
    }

    /// <summary>
    /// Example: a reply starting ```json with a newline and ending ``` yields the text between the
    /// fences; text without a leading fence is only trimmed.
    /// </summary>
    private static string StripLeadingMarkdownJsonFence(string s)
    {
        var x = s.Trim();
        if (!x.StartsWith("```", StringComparison.Ordinal))
            return x;

        var nl = x.IndexOf('\n');
        if (nl >= 0)
            x = x[(nl + 1)..].TrimStart();

        var lastFence = x.LastIndexOf("```", StringComparison.Ordinal);
        if (lastFence >= 0)
            x = x[..lastFence].Trim();

        return x.Trim();
    }

    /// <summary>
    /// Scans from the first opening brace, counting braces outside string literals and honouring
    /// backslash escapes; e.g. 'Here: {"a":"}"} tail' gives '{"a":"}"}'. Brackets are not counted,
    /// and an unclosed block gives null.
    /// </summary>
    private static string? TryExtractBalancedJsonObject(string s)
    {
        var start = s.IndexOf('{');
        if (start < 0) return null;

        var depth = 0;
        var inString = false;
        var escape = false;
        for (var i = start; i < s.Length; i++)
        {
            var c = s[i];
            if (inString)
            {
                if (escape) escape = false;
                else if (c == '\\') escape = true;
                else if (c == '"') inString = false;
                continue;
            }

            if (c == '"') { inString = true; continue; }
            if (c == '{') { depth++; continue; }
            if (c == '}')
            {
                depth--;
                if (depth == 0)
                    return s[start..(i + 1)];
            }
        }

        return null;
    }

    /// <summary>Matches key case-insensitively on JSON objects (agent and mock use different casing).</summary>
    private static bool TryGetPropertyCaseInsensitive(JsonElement obj, string name, out JsonElement value)
    {
        // When several keys differ only by case, the first in document order wins.
        value = default;
        if (obj.ValueKind != JsonValueKind.Object) return false;
        foreach (var p in obj.EnumerateObject())
        {
            if (p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                value = p.Value;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns true when the property exists as a JSON boolean or a string bool.TryParse accepts,
    /// such as "True"; value then holds it.
    /// </summary>
    private static bool TryGetBoolPropertyInsensitive(JsonElement obj, string name, out bool value)
    {
        value = false;
        if (!TryGetPropertyCaseInsensitive(obj, name, out var el)) return false;
        if (el.ValueKind == JsonValueKind.True) { value = true; return true; }
        if (el.ValueKind == JsonValueKind.False) { return true; }

        if (el.ValueKind == JsonValueKind.String && bool.TryParse(el.GetString(), out value))
            return true;
        return false;
    }

    /// <summary>
    /// Finds the map of slider names → numbers. Supports shallow string-contains match for keys like
    /// "some.slug.parameters" when "parameters" does not appear verbatim.
    /// </summary>
    private static bool TryResolveSolverParametersElement(
        JsonElement root,
        List<string> parameterKeys,
        out JsonElement paramsEl)
    {
        // Search order: exact "parameters", a key ending in ".parameters", any key containing
        // "parameters", the child object matching most slider names, and finally the root itself,
        // so any object root resolves.
        paramsEl = default;
        if (root.ValueKind != JsonValueKind.Object) return false;

        if (TryGetPropertyCaseInsensitive(root, "parameters", out var pe))
        {
            // An exact key holding an array or number is not accepted and the search moves on.
            if (pe.ValueKind == JsonValueKind.Object || pe.ValueKind == JsonValueKind.String)
            {
                paramsEl = pe;
                return true;
            }
        }

        foreach (var prop in root.EnumerateObject())
        {
            if (prop.Name.EndsWith(".parameters", StringComparison.OrdinalIgnoreCase)
                && (prop.Value.ValueKind == JsonValueKind.Object || prop.Value.ValueKind == JsonValueKind.String))
            {
                paramsEl = prop.Value;
                return true;
            }
        }

        foreach (var prop in root.EnumerateObject())
        {
            if (prop.Name.Equals("parameters", StringComparison.OrdinalIgnoreCase))
                continue;
            if (prop.Name.IndexOf("parameters", StringComparison.OrdinalIgnoreCase) < 0)
                continue;
            if (prop.Value.ValueKind != JsonValueKind.Object && prop.Value.ValueKind != JsonValueKind.String)
                continue;
            paramsEl = prop.Value;
            return true;
        }

        // Prefer the shallow object whose keys best match the slider names
        if (parameterKeys.Count > 0)
        {
            // Example: keys [h, w] with {"a":{"h":1},"b":{"h":1,"w":2}} scores a 1 and b 2, so b
            // is chosen; on a tie the earlier object stays.
            var bestScore = 0;
            var best = default(JsonElement);
            foreach (var prop in root.EnumerateObject())
            {
                if (prop.Value.ValueKind != JsonValueKind.Object)
                    continue;
                var score = 0;
                foreach (var k in parameterKeys)
                {
                    if (TryGetPropertyCaseInsensitive(prop.Value, k, out var vv) && vv.ValueKind == JsonValueKind.Number)
                        score++;
                }

                if (score > bestScore)
                {
                    bestScore = score;
                    best = prop.Value;
                }
            }

            if (bestScore > 0)
            {
                paramsEl = best;
                return true;
            }
        }

        // Map at document root: { domeSize: 20, proportion: 1.17 }
        paramsEl = root;
        return true;
    }

    /// <summary>Missing keys are filled from the object's numbers in order, else from current slider values (or 0).</summary>
    private static List<double> ExtractDoublesFromParametersObject(
        JsonElement paramsEl,
        List<string> parameterKeys,
        List<SliderInfo>? currentInfos)
    {
        // Result always has one entry per key, built first from case-insensitive name matches,
        // with NaN marking a missing key.
        var ordered = new List<double>();
        if (paramsEl.ValueKind != JsonValueKind.Object)
            return ordered;

        for (var i = 0; i < parameterKeys.Count; i++)
        {
            if (TryGetPropertyCaseInsensitive(paramsEl, parameterKeys[i], out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var d))
                ordered.Add(d);
            else
                ordered.Add(double.NaN);
        }

        if (ordered.Any(double.IsNaN))
        {
            // Example: keys [Height, Width] and {"height":3,"depth":4} leave Width missing; the
            // two numbers in order cover both keys, so the result is [3, 4] and depth fills Width.
            var sequential = new List<double>();
            foreach (var prop in paramsEl.EnumerateObject())
            {
                if (prop.Value.ValueKind == JsonValueKind.Number && prop.Value.TryGetDouble(out var sd))
                    sequential.Add(sd);
            }

            if (sequential.Count >= parameterKeys.Count)
            {
                ordered.Clear();
                ordered.AddRange(sequential.Take(parameterKeys.Count));
            }
            else
            {
                // Too few numbers: each gap takes the current slider value at that index, else 0;
                // e.g. {"height":3} with current values [1, 2] gives [3, 2].
                for (var i = 0; i < ordered.Count; i++)
                {
                    if (!double.IsNaN(ordered[i])) continue;
                    ordered[i] = currentInfos != null && i < currentInfos.Count
                        ? currentInfos[i].Value
                        : 0.0;
                }
            }
        }

        return ordered;
    }

    protected override Bitmap Icon => Canvas.CynezaIcons.RunIcon;
    public override Guid ComponentGuid => new("a1b2c3d4-0003-4000-8000-000000000003");
}
