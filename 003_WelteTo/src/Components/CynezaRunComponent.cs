/*
 * Runs a remote workflow from Grasshopper: it reads a workflow reference, prompt, file paths, a
 * viewport spec and a Run flag, and starts one background execution when Run changes from False to
 * True or when the prompt input component requests it. The background task uploads viewport
 * captures and local files, builds the JSON body with BuildRequestBody, posts it through
 * CynezaApi.ExecuteAsync, then stores the outcome in the _last fields, normally on the UI thread,
 * and expires the component. Later solves report that stored outcome on the Result, Status and
 * Value outputs, and UpdateLastPreviewFromResult rebuilds the preview state and saves media into
 * the media folder. _isExecuting and _runWasTrue keep a second request from starting while one is
 * pending or while Run stays True.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using WelteTo.Types;
using WelteTo.Canvas;
using Cyneza.Common;
using WelteTo.SolverBar;
using Rhino;
using Rhino.Geometry;

namespace WelteTo.Components
{
    /// <summary>
    /// Single-action run inside a workflow. Inherits parent <see cref="CynezaWorkflow"/> (apiKey, workflowId, baseUrl) and runs inside.
    /// </summary>
    public class CynezaRunComponent : GH_Component
    {
        private string _lastResult = "";
        private string _lastError = "";
        /// <summary>
        /// True once a request has been started while Run is True; cleared whenever Run is False,
        /// so only a False to True change starts a new request.
        /// </summary>
        private bool _runWasTrue;
        /// <summary>
        /// One-shot request from the prompt input component, consumed by the next solve that
        /// reaches the run check.
        /// </summary>
        private bool _runRequestedByPromptInput;
        /// <summary>
        /// True from the moment a request is started until its result is stored.
        /// </summary>
        private bool _isExecuting;
        /// <summary>
        /// True once any response has been stored, success or failure; until then the _last fields
        /// hold no result.
        /// </summary>
        private bool _hasLastResult;
        private bool _lastSuccess;
        private int _lastStatusCode;

        internal CynezaRunPreviewInfo LastPreview { get; private set; }
        internal Size PreviewImageSize { get; private set; }
        /// <summary>First image bitmap from the last run, or null when there is none.</summary>
        internal Bitmap RunPreviewBitmap => RunPreviewBitmaps.Count > 0 ? RunPreviewBitmaps[0] : null;
        /// <summary>All image bitmaps from the last run, in the order returned by the model (for preview when multiple images).</summary>
        internal System.Collections.Generic.List<System.Drawing.Bitmap> RunPreviewBitmaps { get; } = new System.Collections.Generic.List<System.Drawing.Bitmap>();

        /// <summary>All image URLs from the last run, for preview when multiple images (shown one at a time with nav).</summary>
        internal System.Collections.Generic.List<string> RunImageUrls { get; } = new System.Collections.Generic.List<string>();
        /// <summary>All video URLs from the last run.</summary>
        internal System.Collections.Generic.List<string> RunVideoUrls { get; } = new System.Collections.Generic.List<string>();
        /// <summary>All 3D model URLs from the last run.</summary>
        internal System.Collections.Generic.List<string> RunModelUrls { get; } = new System.Collections.Generic.List<string>();
        /// <summary>Local file paths for images saved from the last run, one per image.</summary>
        internal System.Collections.Generic.List<string> SavedImagePaths { get; } = new System.Collections.Generic.List<string>();
        /// <summary>Local file paths for videos saved from the last run, one per video.</summary>
        internal System.Collections.Generic.List<string> SavedVideoPaths { get; } = new System.Collections.Generic.List<string>();
        /// <summary>Local file paths for 3D models saved from the last run, one per model.</summary>
        internal System.Collections.Generic.List<string> SavedModelPaths { get; } = new System.Collections.Generic.List<string>();

        /// <summary>
        /// Bitmaps are disposed before the list is cleared, releasing their GDI handles.
        /// </summary>
        private void DisposePreviewBitmaps()
        {
            foreach (var bmp in RunPreviewBitmaps)
                bmp.Dispose();
            RunPreviewBitmaps.Clear();
        }

        /// <summary>
        /// Rebuild <see cref="LastPreview"/>, the media URL lists, the saved paths and <see cref="RunPreviewBitmaps"/> from the last run result.
        /// </summary>
        internal void UpdateLastPreviewFromResult()
        {
            // Every list is cleared first, so an empty result or a failed extraction leaves no
            // media from an earlier run.
            DisposePreviewBitmaps();
            RunImageUrls.Clear();
            RunVideoUrls.Clear();
            RunModelUrls.Clear();
            SavedImagePaths.Clear();
            SavedVideoPaths.Clear();
            SavedModelPaths.Clear();
            LastPreview = CynezaRunResultMedia.Parse(_lastResult ?? "");
            PreviewImageSize = Size.Empty;
            try
            {
                // The worker gets a fixed copy of the result string to read.
                string resultSnapshot = _lastResult;
                // Extraction runs on a thread-pool task, but GetResult blocks the caller, so the
                // method returns only after every list is filled or the extraction has thrown.
                var (urls, bitmaps, videoUrls, modelUrls, savedFiles) = Task.Run(() =>
                {
                    var u = CynezaResultExtractor.GetAllImageUrls(resultSnapshot);
                    var bmps = CynezaResultExtractor.GetAllImageBitmaps(resultSnapshot);
                    var v = CynezaResultExtractor.GetAllVideoUrls(resultSnapshot);
                    var m = CynezaResultExtractor.GetAllModelUrls(resultSnapshot);
                    // Saves the result's media into the media folder and reports the saved paths.
                    CynezaResultExtractor.Extracted saved = CynezaResultExtractor.Extract(resultSnapshot, null, MediaOutputDir);
                    return (u, bmps, v, m, saved);
                }).GetAwaiter().GetResult();
                RunImageUrls.AddRange(urls);
                RunPreviewBitmaps.AddRange(bitmaps);
                RunVideoUrls.AddRange(videoUrls);
                RunModelUrls.AddRange(modelUrls);
                SavedImagePaths.AddRange(savedFiles.ImagePaths);
                SavedVideoPaths.AddRange(savedFiles.VideoPaths);
                SavedModelPaths.AddRange(savedFiles.ModelPaths);
            }
            catch { /* ignore preview enrichment failures; results are still readable via Value/Result outputs */ }

            // When bitmaps exist, the first one's size becomes the preview size.
            if (RunPreviewBitmaps.Count > 0)
            {
                PreviewImageSize = RunPreviewBitmaps[0].Size;
                // Show the bitmaps as an image preview unless the result is a video or 3D model
                if (LastPreview.Kind != CynezaRunPreviewKind.Video && LastPreview.Kind != CynezaRunPreviewKind.Model3d)
                {
                    // ImageBase64 and OpenUrl are cleared; the image data then lives only in
                    // RunPreviewBitmaps.
                    LastPreview = new CynezaRunPreviewInfo
                    {
                        Kind = CynezaRunPreviewKind.Image,
                        ImageBase64 = null,
                        OpenUrl = null,
                    };
                }
                return;
            }

            // Single-image path: read the size from the parsed base64 image
            if (LastPreview.Kind != CynezaRunPreviewKind.Image || string.IsNullOrEmpty(LastPreview.ImageBase64))
                return;
            try
            {
                // Decoded only to read the size; the bitmap is disposed right away, and a decode
                // failure leaves the size empty.
                using (Bitmap bmp = DecodePreviewBitmap(LastPreview.ImageBase64))
                {
                    if (bmp != null)
                        PreviewImageSize = bmp.Size;
                }
            }
            catch { }
        }

        /// <summary>
        /// Drops a data URI prefix up to the first comma, then decodes the base64;
        /// "data:image/png;base64,AAAA" becomes "AAAA". Invalid base64 throws FormatException,
        /// which the caller catches.
        /// </summary>
        private static Bitmap DecodePreviewBitmap(string base64)
        {
            string s = base64;
            if (s.Contains(","))
                s = s.Substring(s.IndexOf(',') + 1);
            byte[] bytes = Convert.FromBase64String(s.Trim());
            return CynezaResultExtractor.DecodeRasterBytesToBitmap(bytes);
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            // Releases the preview bitmaps when the component leaves the document.
            DisposePreviewBitmaps();
            base.RemovedFromDocument(document);
        }

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalMenuItems(menu);
            Menu_AppendSeparator(menu);
            Menu_AppendItem(menu, "Open Media Folder", (_, __) =>
            {
                try
                {
                    // The folder is created first so opening it works before any media has been
                    // saved; any failure to open it is ignored.
                    Directory.CreateDirectory(MediaOutputDir);
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName         = MediaOutputDir,
                        UseShellExecute  = true,
                    });
                }
                catch { }
            });
        }

        /// <summary>
        /// Media are saved under the user's roaming application data folder, in
        /// "ZenveVik\images".
        /// </summary>
        private static readonly string MediaOutputDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ZenveVik", "images");

        public CynezaRunComponent()
            : base("Cyneza Run", "CynezaRun",
                  "Run a deployed Cyneza workflow. Connect Workflow from Cyneza Select Workflow, optional Prompt (plain text or JSON object), and set Run to True. Result = full JSON; Value = main string from that JSON (property value only, not the whole object).",
                  "Cyneza", "Run") { }

        public override void CreateAttributes()
        {
            m_attributes = new CynezaComponentAttributes(this);
            CynezaSolverBar.EnsureAttachedToDocumentEditor();
        }

        public override TimeSpan ProcessorTime => TimeSpan.Zero;

        /// <summary>Last solve time as Grasshopper measures it (<see cref="GH_Component.ProcessorTime"/>).</summary>
        internal TimeSpan DisplayProcessorTime => base.ProcessorTime;

        internal bool IsExecuting => _isExecuting;

        internal void RequestRunFromPromptInput()
        {
            _runRequestedByPromptInput = true;
            ExpireSolution(recompute: true);
        }

        internal bool HasLastResult => _hasLastResult;
        internal bool LastSuccess => _lastSuccess;
        internal string LastResult => _lastResult ?? "";

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_CynezaWorkflow(), "Workflow", "Wf", "From Cyneza Select Workflow", GH_ParamAccess.item);
            // The default "{}" leads BuildRequestBody to send {"input":""}.
            pManager.AddTextParameter("Prompt", "P", "Plain text or JSON for the workflow starter (e.g. message or {\"input\":\"...\"}).", GH_ParamAccess.item, "{}");
            pManager.AddParameter(new Param_FilePath(), "Files", "Files", "File paths to attach (images, CSV, etc.). Right-click to browse.", GH_ParamAccess.list);
            pManager[2].Optional = true;
            var viewportParam = new Param_Viewport();
            // Persistent "none" means no capture unless something else is wired or set.
            viewportParam.SetPersistentData("none");
            pManager.AddParameter(viewportParam, "Viewport", "Vp",
                "Rhino viewport screenshot sent with the run. Default = none (no capture). Empty or (active view) = active viewport only; \"all\" = every viewport; or names like \"Perspective,Top\".",
                GH_ParamAccess.item);
            pManager[3].Optional = true;
            pManager.AddBooleanParameter("Run", "Run", "Set to True to execute the workflow", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Result", "Result", "Full workflow result (JSON or text from API)", GH_ParamAccess.item);
            pManager.AddTextParameter("Status", "Status", "OK or Error with code (e.g. \"OK (200)\" or \"Error (404): Not found\")", GH_ParamAccess.item);
            pManager.AddTextParameter("Value", "Value", "Primary string/scalar from Result JSON (e.g. {\"image\":\"url\"} → url). Not the JSON structure.", GH_ParamAccess.item);
        }

        private static string FormatRunResult(bool success, int statusCode, string error)
        {
            if (success)
                return $"OK ({statusCode})";
            if (!string.IsNullOrWhiteSpace(error))
                return $"Error ({statusCode}): {error}";
            return $"Error ({statusCode})";
        }

        private static void SetRunOutputs(IGH_DataAccess DA, string resultText, string statusLine)
        {
            // Value comes from GetPrimaryJsonPropertyValue on the result text, so it follows
            // whatever Result shows, including "Running…".
            string value = CynezaResultExtractor.GetPrimaryJsonPropertyValue(resultText);
            DA.SetData(0, resultText ?? "");
            DA.SetData(1, statusLine);
            DA.SetData(2, value);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Rebuild the preview from the stored result so the canvas has data to paint.
            if (_hasLastResult
                && !string.IsNullOrEmpty(_lastResult))
            {
                UpdateLastPreviewFromResult();
            }

            GH_CynezaWorkflow workflowGoo = null;
            string prompt = "{}";
            List<string> filePaths = new List<string>();
            string viewportRaw = "";
            bool run = false;
            // This early return comes before the prompt-input flag is read, so that flag stays set
            // until a workflow is connected and a later solve uses it.
            if (!DA.GetData(0, ref workflowGoo) || workflowGoo == null)
            {
                SetRunOutputs(DA, "", "Error (0): Connect a Cyneza Workflow.");
                return;
            }
            DA.GetData(1, ref prompt);
            DA.GetDataList(2, filePaths);
            DA.GetData(3, ref viewportRaw);
            DA.GetData(4, ref run);

            var wf = workflowGoo.Value;
            // A prompt-input request forces a run even when the Run input is False or held True
            // after an earlier run, and is cleared so it applies to one solve only.
            if (_runRequestedByPromptInput)
            {
                run = true;
                _runWasTrue = false;
                _runRequestedByPromptInput = false;
            }
            // Run False resets the edge flag and shows the stored result, or a hint when no run
            // has finished yet.
            if (!run)
            {
                _runWasTrue = false;
                if (_hasLastResult)
                    SetRunOutputs(DA, _lastResult, FormatRunResult(_lastSuccess, _lastStatusCode, _lastError));
                else
                    SetRunOutputs(DA, "", "Error (0): Set Run to True to execute.");
                return;
            }
            // The message lists whichever of API key and workflow ID is blank; _runWasTrue is left
            // unchanged.
            if (!wf.IsValid)
            {
                string issue = "";
                if (string.IsNullOrWhiteSpace(wf.ApiKey))
                    issue += "API key is empty. ";
                if (string.IsNullOrWhiteSpace(wf.WorkflowId))
                    issue += "Workflow ID is empty. ";
                SetRunOutputs(DA, "", "Error (0): Workflow not valid: " + issue + "Connect Cyneza Account → Cyneza Select Workflow and select a workflow.");
                return;
            }
            // While a request is pending every solve shows the placeholder and starts nothing new.
            if (_isExecuting)
            {
                SetRunOutputs(DA, "Running…", "Running…");
                return;
            }

            // First solve with Run True since the last False, or one forced by the prompt input:
            // start a request.
            if (!_runWasTrue)
            {
                _runWasTrue = true;
                // Viewports are captured at 1024 by 768 on the solving thread, and the values
                // below are copied, so the background task reads no component or input state.
                List<(string Name, string Base64)> viewportCaptures = Cyneza.Common.CynezaViewportCapture.CaptureViewports(viewportRaw, 1024, 768);
                // With BaseUrl "B" and workflow ID " abc " the URL becomes
                // "B/api/workflows/abc/execute".
                string executeUrl = wf.BaseUrl + "/api/workflows/" + wf.WorkflowId.Trim() + "/execute";
                string baseUrl = wf.BaseUrl;
                string apiKey = wf.ApiKey;
                string workflowId = wf.WorkflowId.Trim();
                string promptCopy = prompt ?? "{}";
                var pathsCopy = new List<string>(filePaths);
                // Set before the task starts so any solve in between hits the _isExecuting branch.
                _isExecuting = true;

                // Upload viewport captures and files to the server and pass URLs so the run request stays small.
                Task.Run(async () =>
                {
                    var allFiles = new List<Dictionary<string, object>>();
                    string viewportUrl = null;
                    // Each capture is written to a uniquely named temporary JPEG, uploaded, and
                    // the file deleted in finally whether or not the upload worked.
                    foreach (var (name, base64) in viewportCaptures)
                    {
                        string url = null;
                        string tempPath = Path.Combine(Path.GetTempPath(), $"cyneza_vp_{Guid.NewGuid():N}.jpg");
                        try
                        {
                            byte[] bytes = Convert.FromBase64String(base64);
                            File.WriteAllBytes(tempPath, bytes);
                            url = await CynezaApi.UploadFileAsync(baseUrl, tempPath, "image/jpeg", workflowId).ConfigureAwait(false);
                        }
                        catch { }
                        finally
                        {
                            try { File.Delete(tempPath); } catch { }
                        }
                        if (!string.IsNullOrEmpty(url))
                        {
                            // The first viewport's URL, or its data URI when the upload failed,
                            // becomes the "viewport" input; later captures go only into allFiles.
                            if (viewportUrl == null)
                                viewportUrl = url;
                            allFiles.Add(new Dictionary<string, object>
                            {
                                ["name"]  = "viewport_" + name + ".jpg",
                                ["url"]   = url,
                                ["type"]  = "image/jpeg",
                                ["size"]  = 0,
                            });
                        }
                        else
                        {
                            // Upload failed: fall back to embedded base64 so the run still proceeds with the viewport.
                            string dataUri = "data:image/jpeg;base64," + base64;
                            if (viewportUrl == null)
                                viewportUrl = dataUri;
                            allFiles.Add(CynezaFileHelper.CreateFileEntry("viewport_" + name + ".jpg", dataUri, "image/jpeg"));
                        }
                    }

                    // Extra files (Files input): URLs are passed through, local files are uploaded;
                    // when an upload fails a file entry is created from the path instead.
                    foreach (string rawPath in pathsCopy)
                    {
                        // Blank paths are skipped.
                        if (string.IsNullOrWhiteSpace(rawPath)) continue;
                        string item = rawPath.Trim();
                        // http or https entries are passed through without uploading.
                        if (item.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase) || item.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase))
                        {
                            string name = "file";
                            // The name is the last URL segment, so a URL ending in "/a/photo.png"
                            // gives "photo.png"; a parse failure or empty segment keeps "file".
                            try { var uri = new Uri(item); var seg = uri.Segments.Length > 0 ? uri.Segments[uri.Segments.Length - 1].TrimEnd('/') : "file"; if (!string.IsNullOrEmpty(seg)) name = seg; } catch { }
                            allFiles.Add(new Dictionary<string, object> { ["name"] = name, ["url"] = item, ["type"] = CynezaFileHelper.GuessMimeType(name), ["size"] = 0 });
                            continue;
                        }
                        // A local path that does not exist is dropped without any message.
                        if (!File.Exists(item)) continue;
                        string mimeType = CynezaFileHelper.GuessMimeType(Path.GetFileName(item));
                        string uploadedUrl = null;
                        try
                        {
                            uploadedUrl = await CynezaApi.UploadFileAsync(baseUrl, item, mimeType, workflowId).ConfigureAwait(false);
                        }
                        catch { }
                        if (!string.IsNullOrEmpty(uploadedUrl))
                        {
                            allFiles.Add(new Dictionary<string, object>
                            {
                                ["name"] = Path.GetFileName(item),
                                ["url"] = uploadedUrl,
                                ["type"] = mimeType,
                                ["size"] = new FileInfo(item).Length,
                            });
                            continue;
                        }
                        // The fallback entry may be null, in which case the file is left out.
                        var entry = CynezaFileHelper.CreateFileEntryFromPath(item);
                        if (entry != null) allFiles.Add(entry);
                    }

                    string bodyJson = BuildRequestBody(promptCopy, allFiles, viewportUrl);
                    var (success, resultText, statusCode, error) = await CynezaApi.ExecuteAsync(executeUrl, apiKey, bodyJson).ConfigureAwait(false);

                    // The result is written back on the UI thread through BeginInvoke when the
                    // document editor is available; otherwise the fields are set directly on the
                    // worker thread.
                    var editor = Grasshopper.Instances.DocumentEditor;
                    if (editor != null && !editor.IsDisposed)
                    {
                        editor.BeginInvoke((Action)(() =>
                        {
                            _lastSuccess = success;
                            _lastResult = resultText ?? "";
                            _lastStatusCode = statusCode;
                            _lastError = error ?? "";
                            _hasLastResult = true;
                            _isExecuting = false;
                            UpdateLastPreviewFromResult();
                            // The solve this expiry causes sees _isExecuting false and reports the
                            // stored result through the Run False path, or the final branch when
                            // Run stays True.
                            ExpireSolution(recompute: true);
                            // Force a layout pass so the attributes re-measure for the new result.
                            Attributes?.ExpireLayout();
                        }));
                    }
                    else
                    {
                        _lastSuccess = success;
                        _lastResult = resultText ?? "";
                        _lastStatusCode = statusCode;
                        _lastError = error ?? "";
                        _hasLastResult = true;
                        _isExecuting = false;
                        UpdateLastPreviewFromResult();
                        ExpireSolution(recompute: true);
                        Attributes?.ExpireLayout();
                    }
                });

                // The solve that starts a request always shows the placeholder.
                SetRunOutputs(DA, "Running…", "Running…");
                return;
            }

            // Run still True after a request was started: show the stored result, or the
            // placeholder when none has arrived yet.
            if (_hasLastResult)
                SetRunOutputs(DA, _lastResult, FormatRunResult(_lastSuccess, _lastStatusCode, _lastError));
            else
                SetRunOutputs(DA, "Running…", "Running…");
        }

        /// <summary>
        /// Builds the execute body from the prompt, the first viewport URL and the uploaded or
        /// linked file URLs.
        /// </summary>
        private static string BuildRequestBody(string promptJson, List<Dictionary<string, object>> allFiles, string viewportUrl)
        {
            Dictionary<string, object> inputs;
            try
            {
                // A JSON object prompt becomes the input map; JSON null gives an empty map.
                inputs = JsonSerializer.Deserialize<Dictionary<string, object>>(promptJson) ?? new Dictionary<string, object>();
            }
            catch
            {
                // Plain text or any non-object JSON is wrapped, so "hello" becomes
                // {"input":"hello"}.
                inputs = new Dictionary<string, object> { ["input"] = promptJson };
            }
            // An empty object gets an empty "input"; "{}" becomes {"input":""}.
            if (!inputs.ContainsKey("input") && inputs.Count == 0)
                inputs["input"] = "";
            // This overwrites any "viewport" key the prompt already had.
            if (!string.IsNullOrEmpty(viewportUrl))
                inputs["viewport"] = viewportUrl;
            // Only non-viewport files go into "files"; entries with a url are sent as URL strings.
            if (allFiles.Count > 0)
            {
                var filesToSend = new List<string>();
                int otherFiles = 0;
                foreach (var o in allFiles)
                {
                    // Entries named viewport_ are skipped here; the first of them already went in
                    // as "viewport".
                    if (o.TryGetValue("name", out var nameVal) && nameVal is string s && s.StartsWith("viewport_", StringComparison.OrdinalIgnoreCase))
                        continue;
                    otherFiles++;
                    if (o.TryGetValue("url", out var urlVal) && urlVal is string urlStr && !string.IsNullOrEmpty(urlStr))
                        filesToSend.Add(urlStr);
                }
                // One URL is sent as a plain string and several as an array; one uploaded file
                // gives "files":"url" rather than ["url"].
                if (filesToSend.Count == 1)
                    inputs["files"] = filesToSend[0];
                else if (filesToSend.Count > 1)
                    inputs["files"] = filesToSend;
                else if (otherFiles > 0)
                    inputs["files"] = allFiles; // no URL-only entries: send full list for backend compatibility
            }
            // Values from the prompt stay JsonElement instances, which the serializer writes back
            // as the original JSON.
            return JsonSerializer.Serialize(inputs);
        }

        protected override Bitmap Icon => CynezaIcons.RunIcon;

        public override Guid ComponentGuid => new Guid("a1b2c3d4-0002-4000-8000-000000000002");
    }
}
