/*
 * Takes result text from a Cyneza run, passes it to CynezaResultExtractor to pull out the first
 * image, video, model and text, optionally under a given JSON path, and writes them to four
 * outputs. When an image file was produced, its bytes are decoded into a bitmap kept for drawing
 * on the component; otherwise the extractor is asked for a bitmap straight from the JSON. The
 * bitmap belongs to this component and is disposed whenever it is replaced or the component leaves
 * the document.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using GH_IO.Serialization;
using WelteTo.Canvas;
using WelteTo.SolverBar;
using Cyneza.Common;

namespace WelteTo.Components
{
    /// <summary>
    /// Parses Cyneza Run or Solver Result output JSON, extracts first image/video/model/text
    /// by path (e.g. output.image) or by full search. Downloads URLs; decodes base64 to file.
    /// Displays the first image on the canvas.
    /// </summary>
    public class CynezaDisplayComponent : GH_Component
    {
        /// <summary>
        /// Changed only through SetDisplayImage, so the previous bitmap is always disposed before
        /// being replaced.
        /// </summary>
        private Bitmap _displayImage;

        public CynezaDisplayComponent()
            : base("Cyneza Display", "CynezaDisplay",
                   "Parse Run or Solver Result (JSON), extract and display images, video, 3D models and text. Use Path to pluck a specific node (e.g. output.image) or leave empty to search the whole JSON.",
                   "Cyneza", "Run")
        { }

        /// <summary>Last extracted image path.</summary>
        internal string LastImagePath { get; private set; }
        /// <summary>Last extracted prompt.</summary>
        internal string LastPrompt { get; private set; }

        public override void CreateAttributes()
        {
            m_attributes = new CynezaComponentAttributes(this);
            CynezaSolverBar.EnsureAttachedToDocumentEditor();
        }

        public override TimeSpan ProcessorTime => TimeSpan.Zero;

        /// <summary>Hidden from the component tab.</summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        /// <summary>Bitmap to draw on the component (set in SolveInstance; not an output).</summary>
        internal Bitmap DisplayImage => _displayImage;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Result", "Result", "JSON or text from Cyneza Run or Solver Result output", GH_ParamAccess.item, "");
            // Defaults to empty, which SolveInstance turns into null so the extractor searches the
            // whole JSON.
            pManager.AddTextParameter("Path", "Path", "Optional JSON path to search within (e.g. output.image or media[0].url). Empty = search entire JSON", GH_ParamAccess.item, "");
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Image", "Img", "Local file path of first image found (downloaded from URL or decoded from base64)", GH_ParamAccess.item);
            pManager.AddTextParameter("Video", "Vid", "Local path or URL of first video found", GH_ParamAccess.item);
            pManager.AddTextParameter("Model", "Model", "Local file path of first 3D model found (.glb, .obj, .3dm, etc.)", GH_ParamAccess.item);
            pManager.AddTextParameter("Text", "Text", "First substantial text value found in the JSON", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string resultJson = "";
            string searchPath = "";
            DA.GetData(0, ref resultJson);
            DA.GetData(1, ref searchPath);

            // Clearing the image and outputs first means an empty input leaves blank outputs and
            // no picture rather than the previous run's.
            SetDisplayImage(null);
            LastImagePath = null;
            LastPrompt = null;

            DA.SetData(0, "");
            DA.SetData(1, "");
            DA.SetData(2, "");
            DA.SetData(3, "");

            // Whitespace-only input also stops here.
            if (string.IsNullOrWhiteSpace(resultJson))
                return;

            // Folder of the saved definition, or null for an unsaved one, handed to the extractor
            // along with the JSON.
            string definitionFolder = GetDefinitionFolder();
            // A whitespace path counts as no path, so the whole JSON is searched.
            var ext = CynezaResultExtractor.Extract(resultJson, string.IsNullOrWhiteSpace(searchPath) ? null : searchPath, definitionFolder);

            DA.SetData(0, ext.ImagePath ?? "");
            DA.SetData(1, ext.VideoPathOrUrl ?? "");
            DA.SetData(2, ext.ModelPath ?? "");
            DA.SetData(3, ext.Text ?? "");

            LastImagePath = ext.ImagePath;
            LastPrompt = ext.Prompt;

            if (!string.IsNullOrEmpty(ext.ImagePath))
            {
                try
                {
                    // A read or decode failure is swallowed, so no image is drawn while the Image
                    // output still holds the file path.
                    var img = CynezaResultExtractor.DecodeRasterBytesToBitmap(System.IO.File.ReadAllBytes(ext.ImagePath));
                    if (img != null)
                        SetDisplayImage(img);
                }
                catch { }
            }
            else
            {
                // With no image file, the same path rule is used to look for a bitmap directly in
                // the JSON.
                var bmp = CynezaResultExtractor.GetFirstImageBitmap(resultJson, string.IsNullOrWhiteSpace(searchPath) ? null : searchPath);
                if (bmp != null)
                    SetDisplayImage(bmp);
            }

            // Trigger repaint
            Attributes?.ExpireLayout();
        }

        /// <summary>
        /// Gives null when the component has no document, the document is unsaved, the path has no
        /// directory part, or any step throws.
        /// </summary>
        private string GetDefinitionFolder()
        {
            var doc = OnPingDocument();
            if (doc == null) return null;
            try
            {
                string path = doc.FilePath;
                if (string.IsNullOrWhiteSpace(path)) return null;
                string dir = System.IO.Path.GetDirectoryName(path);
                return string.IsNullOrEmpty(dir) ? null : dir;
            }
            catch { return null; }
        }

        /// <summary>
        /// Disposes the old bitmap before storing the new one; passing null just releases the
        /// current image.
        /// </summary>
        private void SetDisplayImage(Bitmap bmp)
        {
            _displayImage?.Dispose();
            _displayImage = bmp;
        }

        /// <summary>
        /// Releases the bitmap when the component is removed, before the base handling runs.
        /// </summary>
        public override void RemovedFromDocument(GH_Document document)
        {
            SetDisplayImage(null);
            base.RemovedFromDocument(document);
        }

        protected override Bitmap Icon => CynezaIcons.RunIcon;

        /// <summary>
        /// Fixed id that Grasshopper uses to match saved instances to this class.
        /// </summary>
        public override Guid ComponentGuid => new Guid("a1b2c3d4-0004-4000-8000-000000000004");
    }
}
