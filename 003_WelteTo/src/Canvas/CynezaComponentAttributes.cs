/*
 * Sizes, draws and takes mouse and keyboard input for a dark Grasshopper card used by several
 * component kinds. Layout and its two drawer helpers alone write Bounds and every hit rectangle.
 * The mouse handlers hit-test those rectangles and Render paints from them, so a handler that
 * changes a mode or a size calls Layout and then refreshes the canvas. Inline fields are edited
 * through a hidden TextBox on the canvas, whose key events update a working string that CommitEdit
 * copies back. Sign-in and workflow refresh run on the thread pool and come back through the
 * canvas's BeginInvoke, while an 80 ms timer repaints as long as anything is busy.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using WelteTo.Components;

namespace WelteTo.Canvas
{
    /// <summary>
    /// Canvas attributes shared by the Cyneza account, solver, run, display and group-reader
    /// components. A single Layout pass sizes the main card and places the stubs. It then adds the
    /// extras for the owner's kind: the drawer, the params bar, preview slots or the review card.
    /// Render draws them across the Objects, Wires and Overlay channels.
    /// </summary>
    public class CynezaComponentAttributes : GH_ComponentAttributes
    {
        /// <summary>
        /// Minimum card height for every owner that is not an account card. Layout clamps to it and
        /// then sets width to six times the height, so a solver with one input and two outputs
        /// wants 20 + 2 × 6 = 32, is clamped to 70, and ends up 420 wide.
        /// </summary>
        private const float BlockHeight = 70f;
        /// <summary>
        /// Fixed card width for account owners. It is also the upper clamp on image preview
        /// heights, whatever the card's actual width is.
        /// </summary>
        private const float BlockWidth = 420f;
        /// <summary>
        /// Used both as the corner radius of the card and the drawer and as the inset of the
        /// collapse handle from the card's top-left corner.
        /// </summary>
        private const float Padding = 8f;
        /// <summary>
        /// Height of the title band. Stubs are distributed only in the space below it.
        /// </summary>
        private const float HeaderH = 20f;
        /// <summary>
        /// Width of a param grip. Grips sit 6 px outside the card edge, so grip pivots end up 19 px
        /// beyond the left or right side.
        /// </summary>
        private const float HandleW = 13f;
        private const float HandleH = 8f;
        /// <summary>
        /// Corner radius of the grip pill; half of the 8 px grip height, so the ends are fully
        /// round.
        /// </summary>
        private const float HandleR = 4f;
        private const float HandleGap = 6f;

        // Center param stubs on the wire row: handle rect spans [y-4, y+4]; wire uses y+off.
        // Input target is rectangle at (x, y-7) with height 14 → vertical center at y.
        private const float GripWireCenterOffsetY = -1f;

        /// <summary>
        /// Vertical gap between the bottom of the card (or of the params pill, for the solver) and
        /// whatever hangs below it: the drawer, the run or display preview, or the review card.
        /// </summary>
        private const float DrawerGap = 4f;

        /// <summary>
        /// Padding counted twice in each drawer height. The drawer layouts inset their rows by a
        /// literal 6 px that equals it.
        /// </summary>
        private const float DrawerPad = 6f;
        /// <summary>
        /// Each field row is 20 px tall plus a 4 px gap. The signed-out drawer is therefore 12 + 24
        /// + 24 + 16 = 76 px, or 92 px when an auth error adds a row.
        /// </summary>
        private const float FieldH = 20f;
        private const float FieldGap = 4f;
        /// <summary>
        /// The value text starts 52 px into a field. The label is drawn 6 px in (FieldInnerPad) and
        /// 46 px wide, so it ends exactly where the value begins.
        /// </summary>
        private const float FieldLabelW = 52f;
        private const float FieldInnerPad = 6f;
        /// <summary>
        /// Shared height for the login button, the menu button hit area, the Accept/Reject buttons
        /// and the extra bottom strip reserved on account cards.
        /// </summary>
        private const float ButtonH = 16f;
        private const float ButtonGap = 4f;
        /// <summary>
        /// Height of the timing strip drawn 2 px above the card's top edge.
        /// </summary>
        private const float StatusRowH = 14f;

        private const float WorkflowItemH = 14f;
        private const float WorkflowItemGap = 3f;
        /// <summary>
        /// Height of the auth error text row, drawn 4 px below the login button.
        /// </summary>
        private const float ErrorRowH = 12f;

        // Menu button bounds.
        private RectangleF _menuButtonBounds;

        // Use our own interaction gate (instead of Grasshopper's Attributes.Selected,
        // which stays selected after clicking the drawer internals). Drawer stays open
        // until the user clicks the menu button itself or deletes the component.
        private bool _drawerOpen;

        // Drawer.
        private RectangleF _drawerBounds;
        /// <summary>
        /// Solver drawer field rectangles. LayoutSolverDrawerContents rewrites them only while the
        /// solver drawer is open, and the click handler reads them only in that state.
        /// </summary>
        private RectangleF _solverFieldSteps;
        private RectangleF _solverFieldMaxTime;
        private RectangleF _solverRunButtonBounds;
        private RectangleF _solverInfoButtonBounds;
        /// <summary>
        /// The card's own size, kept apart from Bounds. Layout grows Bounds to cover the pill, the
        /// drawer or the previews, while RenderBlock and the later layout steps position things
        /// from these two.
        /// </summary>
        private float _mainBlockHeight = BlockHeight;
        private float _mainBlockWidth  = BlockWidth;
        /// <summary>
        /// Account drawer rectangles. Only the set for the current sign-in state is rebuilt on each
        /// layout; the click router picks the handler from IsLoggedIn, so the other set is not
        /// consulted.
        /// </summary>
        private RectangleF _fieldEmail;
        private RectangleF _fieldPassword;
        private RectangleF _loginButtonBounds;
        private RectangleF _reloadListBounds;
        private RectangleF _logoutBounds;
        private RectangleF _accountSummaryBounds;

        // Click-to-type state.
        private string _valSteps = "1";
        /// <summary>
        /// Text shown in the solver fields. Opening the drawer reseeds both from the component. A
        /// typed value that does not parse as an integer stays here and on screen, but it is not
        /// pushed to the component.
        /// </summary>
        private string _valMaxTime = "120";
        /// <summary>
        /// Email and password buffers. The password is cleared when a sign-in finishes, on logout,
        /// and each time the drawer opens.
        /// </summary>
        private string _valEmail = "";
        private string _valPassword = "";
        /// <summary>
        /// Which field the editor targets: -1 for none, 0 email, 1 password, 10 solver steps, 11
        /// solver max seconds. BeginEdit, CommitEdit, the Tab handler and DrawField all switch on
        /// these same numbers.
        /// </summary>
        private int _editIdx = -1;
        /// <summary>
        /// Working copy of the field while it is edited. _cursorPos is an index into it, from 0 to
        /// its length inclusive, and every edit keeps it in that range.
        /// </summary>
        private string _editText = "";
        private int _cursorPos;
        /// <summary>
        /// Blink phase of the caret. Every handled key forces it true, so the caret shows right
        /// after typing.
        /// </summary>
        private bool _cursorVisible;
        /// <summary>
        /// Blink timer. It exists only while an editor is open and is disposed by KillEditor.
        /// </summary>
        private System.Windows.Forms.Timer _cursorTimer;
        /// <summary>
        /// Off-screen TextBox that holds keyboard focus while a field is edited. Its own Text is
        /// never read; keystrokes arrive only through the handlers hooked in BeginEdit.
        /// </summary>
        private TextBox _focusSink;
        /// <summary>
        /// Last canvas seen by a mouse event, a render pass or BeginEdit. Timers and async
        /// completions have no canvas argument and repaint through this field.
        /// </summary>
        private GH_Canvas _canvas;
        /// <summary>
        /// Repaint timer for busy and executing animations. It is null whenever it is not running.
        /// </summary>
        private System.Windows.Forms.Timer _busyRefreshTimer;

        /// <summary>Anchor point of the params capsule, used for drag-to-connect to sliders.</summary>
        internal PointF ParamsBarGrip => _paramsBarOrigin;

        // Run component floating preview.
        private RectangleF _runPreviewBounds;

        // Display component custom preview & actions.
        private RectangleF _displayDownloadBounds;
        /// <summary>
        /// Show-in-folder button rectangle, placed 4 px to the left of the download button. Both
        /// are set in Layout even without an image; the mouse and render code gate on the image and
        /// its path.
        /// </summary>
        private RectangleF _displayShowInFolderBounds;
        /// <summary>
        /// Hover flags written by RespondToMouseMove and read by RenderDisplayPreview to paint a
        /// light backdrop behind each button.
        /// </summary>
        private bool _displayDownloadHover;
        private bool _displayShowInFolderHover;

        /// <summary>
        /// One entry per media card under a run result. It is cleared and rebuilt by every Layout.
        /// RenderRunPreview draws from it and the double-click handler hit-tests it, so both see
        /// the same geometry.
        /// </summary>
        private readonly List<PreviewSlot> _previewSlots = new List<PreviewSlot>();
        /// <summary>
        /// Vertical gap between stacked preview cards.
        /// </summary>
        private const float PreviewSlotGap = 4f;

        // VG inline review
        private RectangleF _vgraphPreviewBounds;
        /// <summary>
        /// Accept and Reject button rectangles of the review card. They are emptied whenever the
        /// review card is not laid out, and the click handler checks IsEmpty before testing them.
        /// </summary>
        private RectangleF _vgraphAcceptBounds;
        private RectangleF _vgraphRejectBounds;
        /// <summary>
        /// Params pill under the solver card. It is reset to empty at the start of every Layout, so
        /// for any other owner it stays empty and all pill checks fail.
        /// </summary>
        private RectangleF _paramsBarBounds;
        private const float ParamsBarH = 10f; // pill height; must match hit rect
        /// <summary>
        /// Evaluates to -1 + 7 = 6 px between the card bottom and the pill. It is tied to the grip
        /// offset, so changing that offset also moves the pill.
        /// </summary>
        private const float ParamsBarGap = GripWireCenterOffsetY + 7f; // matches old value 6f
        private const float ParamsBarR = 4f;
        /// <summary>
        /// Bottom centre of the params pill. Slider link wires start here, and the drag interaction
        /// starts from it. It is PointF.Empty for non-solver owners.
        /// </summary>
        private PointF _paramsBarOrigin;
        /// <summary>
        /// Two pens created once and shared by every instance: a 1 px pen at alpha 40 for
        /// unselected owners and a 3 px opaque pen with an arrow cap for selected ones.
        /// </summary>
        private readonly static Pen _paramLinkWireThin = CreateParamLinkWirePen(1f, 40);
        private readonly static Pen _paramLinkWireThick = CreateParamLinkWirePen(3f, 255);
        /// <summary>
        /// Height each stub row adds to the wanted card height, counted for the side with more
        /// stubs.
        /// </summary>
        private const float ParamStepMin = 6f;
        /// <summary>
        /// Horizontal spacing between slider wire anchors along the pill. It is also the width of
        /// the menu button hit area.
        /// </summary>
        private const float ParamsWireSourceSpacing = 18f;

        // VG diff overlay colours
        private readonly static Color VgAmber = Color.FromArgb(245, 158, 11);
        /// <summary>
        /// Diff colours: blue marks added components, green added wires and the Accept button, red
        /// removals, and amber value changes.
        /// </summary>
        private readonly static Color VgGreen = Color.FromArgb(16, 185, 129);
        private readonly static Color VgRed = Color.FromArgb(239, 68, 68);
        private readonly static Color VgBlue = Color.FromArgb(59, 130, 246);

        // Track Panel components that have been replaced to avoid repeated processing.
        private static readonly System.Collections.Generic.HashSet<Guid> ReplacedPanelIds = new System.Collections.Generic.HashSet<Guid>();
        /// <summary>
        /// Gate for the panel scan in the Overlay pass. Each Layout sets it, and a scan that
        /// finishes clears it, so at most one full scan runs per layout.
        /// </summary>
        private bool _replacePending = true;

        public CynezaComponentAttributes(GH_Component owner) : base(owner) { }

        /// <summary>
        /// Turns off Grasshopper's own balloon; DrawMessageBalloon paints a custom one above the
        /// card instead.
        /// </summary>
        public override bool AllowMessageBalloon => false;

        /// <summary>
        /// Non-null only when the owner is an account component. Most branches below use Comp !=
        /// null to mean the account-style card, with its fixed width and its login drawer.
        /// </summary>
        private CynezaAccountComponent Comp => Owner as CynezaAccountComponent;

        protected override void Layout()
        {
            // Re-arms the panel scan, so panels wired since the last layout get wrapped on the
            // next Overlay pass.
            _replacePending = true;
            var leftStubs = Owner.Params.Input.Count;
            var rightStubs = Owner.Params.Output.Count;
            bool isSolver = Owner is CynezaSolverComponent;

            // Height grows with the number of input/output stubs (ParamStepMin per row).
            float accountExtraBottom = Comp != null ? ButtonH + ButtonGap * 2f : 0f; // extra bottom for bound button
            // Wanted height = header + rows × 6 + account strip. An account card with one output
            // gets 20 + 6 + (16 + 8) = 50 px, and it is not clamped to the 70 px minimum.
            float innerForStubs = Math.Max(leftStubs, rightStubs) * ParamStepMin;
            float desiredContent = HeaderH + innerForStubs + accountExtraBottom;

            float newH, newW;
            // Accounts keep the exact wanted height at a fixed 420 width. Other owners are clamped
            // to at least 70 high and kept at a 6:1 ratio: ten inputs want 20 + 60 = 80, giving an
            // 80 × 480 card.
            if (Comp != null)
            {
                newH = desiredContent;
                newW = BlockWidth;
            }
            else
            {
                newH = Math.Max(BlockHeight, desiredContent);
                newW = newH * 6f;
            }
            _mainBlockHeight = newH;
            _mainBlockWidth  = newW;

            // Bounds starts as the bare card. Each later branch that adds a pill, drawer or
            // preview replaces it with a taller rectangle.
            Bounds = new RectangleF(Pivot, new SizeF(newW, newH));
            float contentTop = Bounds.Top + HeaderH;
            // Stub rows share only the space between the title band and the account's bottom
            // strip.
            float availableH  = newH - HeaderH - accountExtraBottom;
            // The solver reserves one row beyond its outputs for the menu button. With one input,
            // one output and a 70 px card, that gives 2 rows over 50 px, so 25 px spacing, the
            // output at 12.5 px below the header and the menu row at 37.5 px.
            int stubRowCount  = isSolver ? rightStubs + 1 : rightStubs;
            int wireRowCount  = Math.Max(leftStubs, stubRowCount);
            // With one row or none, the spacing is zero and the single stub is centred by the
            // branches below instead of being stepped.
            float wireRowSpacingH = wireRowCount > 1 ? availableH / wireRowCount : 0f;

            // A lone input is centred in the available height. Otherwise rows start half a spacing
            // down: three inputs in 50 px sit at 8.3, 25 and 41.7 px below the header.
            float firstLeftStubY =
                leftStubs == 1 ? (contentTop + availableH * 0.5f) :
                contentTop + wireRowSpacingH * 0.5f;
            float firstRightStubY =
                rightStubs == 1 && !isSolver ? (contentTop + availableH * 0.5f) :
                contentTop + wireRowSpacingH * 0.5f;

            // Grip pivots sit at the outer tips of the grips, 19 px beyond each side, which is
            // where Grasshopper attaches wires.
            float leftX  = Bounds.Left - 6f - HandleW;
            float rightX = Bounds.Right + 6f + HandleW;

            // Pivots run 1 px above the row centres. The centres themselves, in
            // firstLeftStubY/firstRightStubY, position the 14 px tall hit rectangles.
            float curYL  = firstLeftStubY + GripWireCenterOffsetY;
            float curYR  = firstRightStubY + GripWireCenterOffsetY;
            float stepYL = wireRowSpacingH;
            float stepYR = wireRowSpacingH;

            _paramsBarBounds   = RectangleF.Empty;
            _paramsBarOrigin   = PointF.Empty;

            // Inputs and outputs come in one sequence. Each param advances only the counters of
            // its own side, so the two columns are spaced independently.
            foreach (var p in Owner.Params)
            {
                if (p.Attributes.HasInputGrip)
                {
                    p.Attributes.Pivot  = new PointF(leftX, curYL);
                    // The input hit area runs from the grip tip to the card's midline (width w/2 +
                    // 19), so clicking the left half of the card over a label reaches the param.
                    p.Attributes.Bounds = new RectangleF(leftX, firstLeftStubY - 7f, newW * 0.5f + 6f + HandleW, 14f);
                    // After the loop, firstRightStubY holds the centre of the row below the last
                    // output. The solver's menu button is placed from that value.
                    firstLeftStubY += stepYL;
                    curYL  += stepYL;
                }
                else if (p.Attributes.HasOutputGrip)
                {
                    p.Attributes.Pivot  = new PointF(rightX, curYR);
                    // The output hit area mirrors the input one, from the midline to the right
                    // grip tip.
                    p.Attributes.Bounds = new RectangleF(Bounds.Left + newW * 0.5f, firstRightStubY - 7f, newW * 0.5f + 6f + HandleW, 14f);
                    firstRightStubY += stepYR;
                    curYR += stepYR;
                }
            }

            // Account: single output stub centred vertically on the block
            if (Comp != null && !(Owner is CynezaSolverComponent) && rightStubs == 1)
            {
                // Uses the full card height, bottom strip included: a 50 px account card puts the
                // stub centre 25 px down and its pivot at 24 px.
                float stubY = Pivot.Y + newH * 0.5f;
                float stubYWire = stubY + GripWireCenterOffsetY;
                foreach (var p in Owner.Params)
                {
                    if (!p.Attributes.HasOutputGrip) continue;
                    p.Attributes.Pivot  = new PointF(rightX, stubYWire);
                    p.Attributes.Bounds = new RectangleF(Bounds.Left + newW * 0.5f, stubY - 7f, newW * 0.5f + 6f + HandleW, 14f);
                    break;
                }
            }

            // Solver: params bar below block (drag handle), stub on right
            if (isSolver)
            {
                // The pill is as wide as the card, 6 px below it and 10 px tall. The anchor is its
                // bottom centre, so slider wires leave from its lower edge.
                float paramsCapY = Pivot.Y + newH + ParamsBarGap;
                _paramsBarBounds   = new RectangleF(Pivot.X, paramsCapY, newW, ParamsBarH);
                _paramsBarOrigin   = new PointF(Pivot.X + newW * 0.5f, paramsCapY + ParamsBarH);
                // Extend bounds to include the params bar.
                Bounds = new RectangleF(Pivot.X, Pivot.Y, newW, newH + ParamsBarGap + ParamsBarH);
            }

            // Handle for the drawer toggle.
            if (isSolver)
            {
                // ⋯ on the row after the last output stub.
                _menuButtonBounds = new RectangleF(
                    Pivot.X + newW - 8f - ParamsWireSourceSpacing,
                    firstRightStubY - ButtonH * 0.5f,
                    ParamsWireSourceSpacing,
                    ButtonH);
            }
            else
            {
                // ⋯ inside the block at the bottom right.
                _menuButtonBounds = new RectangleF(
                    Pivot.X + newW - 8f - ParamsWireSourceSpacing,
                    Pivot.Y + newH - 8f - ButtonH + 8f,
                    ParamsWireSourceSpacing,
                    ButtonH);
            }

            _solverRunButtonBounds = RectangleF.Empty;

            if (isSolver)
            {
                // Small ⓘ info button in the header to the right of the title
                const float infoW = 14f;
                // A 14 × 12 button, 8 px from the top and right edges. It is not cleared for other
                // owners, but every reader also checks that the owner is a solver.
                _solverInfoButtonBounds = new RectangleF(
                    Pivot.X + newW - 8f - infoW,
                    Pivot.Y + 8f,
                    infoW,
                    12f);
            }

            // The account drawer hangs below the card, and Bounds grows so the canvas sends clicks
            // inside the drawer to these attributes.
            if (_drawerOpen && Comp != null)
            {
                float drawerH = CalcDrawerHeight();
                _drawerBounds = new RectangleF(Pivot.X, Pivot.Y + _mainBlockHeight + DrawerGap, newW, drawerH);
                LayoutDrawerContents();
                Bounds = new RectangleF(Pivot, new SizeF(newW, _mainBlockHeight + DrawerGap + drawerH));
            }
            else if (_drawerOpen && isSolver)
            {
                // The solver drawer starts below the params pill rather than below the card, so
                // the pill stays visible and draggable while the drawer is open.
                float drawerBaseY = _paramsBarBounds.Bottom + DrawerGap;
                float drawerH = CalcSolverDrawerHeight();
                _drawerBounds = new RectangleF(Pivot.X, drawerBaseY, newW, drawerH);
                LayoutSolverDrawerContents();
                Bounds = new RectangleF(Pivot.X, Pivot.Y, newW,
                    (drawerBaseY - Pivot.Y) + drawerH);
            }

            // Reset preview slots (rebuilt below; kept for hit-testing).
            _previewSlots.Clear();

            var runComp = Owner as CynezaRunComponent;
            // Run preview cards exist only once the run component holds a result.
            if (runComp != null && runComp.HasLastResult)
            {
                // Any embedded media switches to stacked cards; a result without media gets a
                // single text card.
                bool hasEmbedded = runComp.RunPreviewBitmaps.Count > 0
                                   || runComp.RunVideoUrls.Count > 0
                                   || runComp.RunModelUrls.Count > 0;
                float slotY = Pivot.Y + _mainBlockHeight + DrawerGap;

                if (hasEmbedded)
                {
                    // One stacked card per media type (images stack vertically as before)
                    for (int i = 0; i < runComp.RunPreviewBitmaps.Count; i++)
                    {
                        var bmp = runComp.RunPreviewBitmaps[i];
                        // Card height follows the image aspect at card width, clamped to 72–420:
                        // on a 420 wide card a 1024 × 768 image gives 315, 2000 × 500 gives 105,
                        // 4000 × 200 gives 21 and is raised to 72, and 512 × 2048 gives 1680 and
                        // is cut to 420.
                        float imgH = newW * (bmp.Height / (float)bmp.Width);
                        if (imgH < 72f) imgH = 72f;
                        if (imgH > BlockWidth) imgH = BlockWidth;
                        _previewSlots.Add(new PreviewSlot
                        {
                            Kind   = PreviewSlotKind.Image,
                            Index  = i,
                            Bounds = new RectangleF(Pivot.X, slotY, newW, imgH)
                        });
                        slotY += imgH + PreviewSlotGap;
                    }

                    // Video and 3D model cards have a fixed 168 px height. They stack below the
                    // images in the order images, videos, models, each followed by a 4 px gap.
                    for (int j = 0; j < runComp.RunVideoUrls.Count; j++)
                    {
                        var url = runComp.RunVideoUrls[j];
                        _previewSlots.Add(new PreviewSlot
                        {
                            Kind    = PreviewSlotKind.Video,
                            Index   = j,
                            Bounds  = new RectangleF(Pivot.X, slotY, newW, 168f),
                            OpenUrl = url
                        });
                        slotY += 168f + PreviewSlotGap;
                    }

                    for (int k = 0; k < runComp.RunModelUrls.Count; k++)
                    {
                        var url = runComp.RunModelUrls[k];
                        _previewSlots.Add(new PreviewSlot
                        {
                            Kind    = PreviewSlotKind.Model3d,
                            Index   = k,
                            Bounds  = new RectangleF(Pivot.X, slotY, newW, 168f),
                            OpenUrl = url
                        });
                        slotY += 168f + PreviewSlotGap;
                    }

                    // Drops the trailing gap. An image of 315 plus one video: slotY advanced by
                    // 315 + 4 + 168 + 4, so totalH = 487.
                    float totalH = (slotY - PreviewSlotGap) - (Pivot.Y + _mainBlockHeight + DrawerGap);
                    _runPreviewBounds = new RectangleF(Pivot.X, Pivot.Y + _mainBlockHeight + DrawerGap, newW, totalH);
                    Bounds = new RectangleF(Pivot, new SizeF(newW, _mainBlockHeight + DrawerGap + totalH));
                }
                else
                {
                    // Without media there are no slots, so RenderRunPreview falls back to drawing
                    // the text in this 72 px card.
                    _runPreviewBounds = new RectangleF(Pivot.X, slotY, newW, 72f);
                    Bounds = new RectangleF(Pivot, new SizeF(newW, _mainBlockHeight + DrawerGap + 72f));
                }
            }
            else
            {
                var disp = Owner as CynezaDisplayComponent;
                if (disp != null)
                {
                    // The display card uses the same aspect-and-clamp rule as run images, and 72
                    // px when no image is set.
                    float imgH = 72f; // default if no image
                    var img = disp.DisplayImage;
                    if (img != null && img.Width > 0 && img.Height > 0)
                    {
                        imgH = newW * (img.Height / (float)img.Width);
                        if (imgH < 72f) imgH = 72f;
                        if (imgH > BlockWidth) imgH = BlockWidth;
                    }

                    _runPreviewBounds = new RectangleF(Pivot.X, Pivot.Y + _mainBlockHeight + DrawerGap, newW, imgH);

                    // Download & Show-in-Folder buttons (top-right corner of preview)
                    _displayDownloadBounds = new RectangleF(
                        _runPreviewBounds.Right - 6f - 28f,
                        _runPreviewBounds.Y + 6f,
                        28f, 28f);
                    _displayShowInFolderBounds = new RectangleF(
                        _displayDownloadBounds.Left - 4f - 28f,
                        _runPreviewBounds.Y + 6f,
                        28f, 28f);

                    Bounds = new RectangleF(Pivot,
                        new SizeF(newW, _mainBlockHeight + DrawerGap + imgH));
                }
                else
                {
                    var vg = Owner as CynezaGroupReaderComponent;
                    // The review card appears only while the group reader is in review mode and
                    // has a pending diff.
                    if (vg != null && vg.IsInReviewMode && vg.PendingDiff != null)
                    {
                        var diff = vg.PendingDiff;
                        int count = Math.Min(diff.TotalChanges, 6); // show up to 6 lines
                        float lineH = 14f;
                        // Header 36 + 14 per line (up to six) + 6 + 24 for the buttons, plus 14
                        // for the overflow line. Nine changes give 36 + 84 + 6 + 24 + 14 = 164;
                        // two changes give 94.
                        float previewH = 36f + count * lineH + 6f + 24f; // header + lines + gap + buttons
                        if (diff.TotalChanges > 6) previewH += 14f; // "+N more" line
                        float slotY = Pivot.Y + _mainBlockHeight + DrawerGap;

                        _vgraphPreviewBounds = new RectangleF(Pivot.X, slotY, newW, previewH);

                        // Accept / Reject buttons at the bottom
                        float btnH = ButtonH;
                        float btnW = 56f;
                        float btnGap = 8f;
                        float totalBtnW = btnW * 2 + btnGap;
                        // The two 56 px buttons and their 8 px gap (120 px total) are centred,
                        // with their bottom 8 px above the card's bottom: on a 420 wide card they
                        // start 150 px in.
                        float btnX = _vgraphPreviewBounds.X + (_vgraphPreviewBounds.Width - totalBtnW) / 2f;
                        float btnY = _vgraphPreviewBounds.Bottom - 8f - btnH;

                        _vgraphAcceptBounds = new RectangleF(btnX, btnY, btnW, btnH);
                        _vgraphRejectBounds = new RectangleF(btnX + btnW + btnGap, btnY, btnW, btnH);

                        // Emptying the run preview keeps Render's precedence chain from also
                        // drawing a run or display card.
                        _runPreviewBounds = RectangleF.Empty; // override run preview
                        Bounds = new RectangleF(Pivot, new SizeF(newW, _mainBlockHeight + DrawerGap + previewH));
                    }
                    else
                    {
                        // Owners with no preview, and a group reader out of review mode, get every
                        // extra rectangle emptied, so hit tests that check IsEmpty ignore areas
                        // left from an earlier layout.
                        _runPreviewBounds = RectangleF.Empty;
                        _displayDownloadBounds = RectangleF.Empty;
                        _displayShowInFolderBounds = RectangleF.Empty;
                        _vgraphPreviewBounds = RectangleF.Empty;
                        _vgraphAcceptBounds = RectangleF.Empty;
                        _vgraphRejectBounds = RectangleF.Empty;
                    }
                }
            }

            // Close any open value editor on re-layout.
            if (_editIdx >= 0) KillEditor();
        }

        private float CalcDrawerHeight()
        {
            // Returns the total drawer height for the current sign-in state. Signed in, it is 12 +
            // 14 + 4 + 14 = 44 px.
            if (Comp == null) return 0f;
            float h = 0f;
            if (!Comp.IsLoggedIn)
            {
                h = DrawerPad * 2f;
                h += FieldH + FieldGap;      // email
                h += FieldH + FieldGap;      // password
                h += ButtonH;                // login button
                if (!string.IsNullOrEmpty(Comp.AuthError))
                    h += ButtonH;            // error row
            }
            else
            {
                // Signed in: two compact rows only (the status is in the header).
                h = DrawerPad * 2f + 14f + 4f + 14f;
            }
            return h;
        }

        private void LayoutDrawerContents()
        {
            if (Comp == null) return;
            // Rows are laid out top-down from a 6 px inset; LayoutDrawerContents must follow
            // CalcDrawerHeight's row order or the rows would spill out of the drawer.
            float x = _drawerBounds.X + 6f;
            float w = _drawerBounds.Width - 12f;
            float y = _drawerBounds.Y + 6f;

            if (!Comp.IsLoggedIn)
            {
                _fieldEmail = new RectangleF(x, y, w, FieldH); y += FieldH + FieldGap;
                _fieldPassword = new RectangleF(x, y, w, FieldH); y += FieldH + FieldGap;
                float lw = 60f;
                // Login button: 60 px wide, right-aligned under the password field. The error row
                // is not given a rectangle here; RenderLoginDrawer places it from the button.
                _loginButtonBounds = new RectangleF(x + w - lw, y, lw, ButtonH);
            }
            else
            {
                float logoutW = 40f;
                // Signed in: an 18 × 14 reload icon, 4 px left of a 40 px logout button, both at
                // the right of the top row; the summary row sits 18 px lower.
                _reloadListBounds = new RectangleF(x + w - logoutW - 4f - 18f, y, 18f, 14f);
                _logoutBounds = new RectangleF(x + w - logoutW, y, logoutW, 14f);
                y += 18f;
                _accountSummaryBounds = new RectangleF(x, y, w, 14f);
            }
        }

        private float CalcSolverDrawerHeight()
        {
            // Steps + max sec only (account status + Cyneza Select Workflow drive workflow URL).
            return DrawerPad * 2f + FieldH + FieldGap + FieldH;
        }

        private void LayoutSolverDrawerContents()
        {
            float x = _drawerBounds.X + 6f;
            float w = _drawerBounds.Width - 12f;
            float y = _drawerBounds.Y + 6f;
            _solverFieldSteps = new RectangleF(x, y, w, FieldH);
            y += FieldH + FieldGap;
            _solverFieldMaxTime = new RectangleF(x, y, w, FieldH);
        }

        private GH_ObjectResponse HandleSolverDrawerClick(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Field clicks open the editor with ids 10 and 11, which CommitEdit maps back to
            // IterSteps and IterMaxTime.
            if (_solverFieldSteps.Contains(e.CanvasLocation))
            {
                BeginEdit(sender, 10);
                return GH_ObjectResponse.Handled;
            }
            if (_solverFieldMaxTime.Contains(e.CanvasLocation))
            {
                BeginEdit(sender, 11);
                return GH_ObjectResponse.Handled;
            }
            // Other clicks inside the drawer are consumed so they don't start a selection or drag.
            // Clicks outside it commit any open edit and fall through to the default behaviour.
            if (_drawerBounds.Contains(e.CanvasLocation))
                return GH_ObjectResponse.Handled;
            if (_editIdx >= 0) CommitEdit();
            return base.RespondToMouseDown(sender, e);
        }

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Remembered for async completions and timers that repaint later.
            _canvas = sender;

            // Inline review: Accept/Reject buttons
            var vgComp = Owner as CynezaGroupReaderComponent;
            // Checks run in a fixed order: review buttons, info, pill drag, menu, open drawer,
            // display buttons, then the default. An earlier match wins, so where rectangles
            // overlap the order decides which action fires.
            if (vgComp != null && vgComp.IsInReviewMode
                && e.Button == MouseButtons.Left)
            {
                if (!_vgraphAcceptBounds.IsEmpty && _vgraphAcceptBounds.Contains(e.CanvasLocation))
                {
                    vgComp.AcceptChanges();
                    // Layout runs right away so the card's size and hit areas follow the
                    // component's new review state before the repaint.
                    Layout();
                    sender.Refresh();
                    return GH_ObjectResponse.Handled;
                }
                if (!_vgraphRejectBounds.IsEmpty && _vgraphRejectBounds.Contains(e.CanvasLocation))
                {
                    vgComp.RejectChanges();
                    Layout();
                    sender.Refresh();
                    return GH_ObjectResponse.Handled;
                }
            }

            // Solver info button: left-click shows input schema
            if (Owner is CynezaSolverComponent && !_solverInfoButtonBounds.IsEmpty
                && _solverInfoButtonBounds.Contains(e.CanvasLocation)
                && e.Button == MouseButtons.Left)
            {
                ShowSolverInputSchema();
                return GH_ObjectResponse.Handled;
            }

            // Left-drag from the Params capsule → draw a wire to a NumberSlider.
            if (Owner is CynezaSolverComponent paramsBarSolver
                && !_paramsBarBounds.IsEmpty
                && _paramsBarBounds.Contains(e.CanvasLocation)
                && e.Button == MouseButtons.Left)
            {
                // Hands the drag to a canvas interaction that starts at the pill's anchor point;
                // installing it as the active interaction routes the following mouse events to it.
                var dragLink = new CynezaParamLinker(sender, e, paramsBarSolver, _paramsBarOrigin);
                sender.ActiveInteraction = dragLink;
                return GH_ObjectResponse.Handled;
            }

            // Menu button toggles the drawer (login for Account, values for Solver).
            if ((Comp != null || Owner is CynezaSolverComponent) && _menuButtonBounds.Contains(e.CanvasLocation))
            {
                // Commits first, because the Layout below would otherwise discard what was typed.
                CommitEdit();
                _drawerOpen = !_drawerOpen;
                if (_drawerOpen)
                {
                    if (Comp != null)
                    {
                        // Opening reseeds the buffers from the component: the signed-in email, a
                        // blank password, and the solver's current step and time settings, which
                        // replaces any unparseable text left from before.
                        _valEmail = Comp.LoggedInEmail;
                        _valPassword = "";
                    }
                    if (Owner is CynezaSolverComponent solverComp)
                    {
                        _valSteps   = solverComp.IterSteps.ToString();
                        _valMaxTime = solverComp.IterMaxTime.ToString();
                    }
                }
                Layout();
                sender.Refresh();
                return GH_ObjectResponse.Handled;
            }

            // While a drawer is open it claims the remaining clicks through the handler for its
            // state, so the display buttons below are not reached.
            if (_drawerOpen && Comp != null)
            {
                if (!Comp.IsLoggedIn)
                    return HandleLoginDrawerClick(sender, e);
                return HandleLoggedInDrawerClick(sender, e);
            }

            if (_drawerOpen && Owner is CynezaSolverComponent)
            {
                return HandleSolverDrawerClick(sender, e);
            }

            // A click anywhere else on the card commits the open field before the default
            // handling.
            if (_editIdx >= 0) CommitEdit();

            // Display component: Show in Folder & Download buttons
            var disp = Owner as CynezaDisplayComponent;
            if (disp != null)
            {
                // Show in Folder button → open the image file in Windows Explorer
                if (!_displayShowInFolderBounds.IsEmpty
                    && _displayShowInFolderBounds.Contains(e.CanvasLocation)
                    && !string.IsNullOrEmpty(disp.LastImagePath))
                {
                    // Opens Explorer with the file selected; if the file is gone, its folder is
                    // opened instead if it still exists. Errors are ignored, and the click is
                    // consumed either way.
                    try
                    {
                        var full = System.IO.Path.GetFullPath(disp.LastImagePath);
                        if (System.IO.File.Exists(full))
                            System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{full}\"");
                        else
                        {
                            // File was deleted — open the containing directory
                            var dir = System.IO.Path.GetDirectoryName(full);
                            if (!string.IsNullOrEmpty(dir) && System.IO.Directory.Exists(dir))
                                System.Diagnostics.Process.Start("explorer.exe", $"\"{dir}\"");
                        }
                    }
                    catch { }
                    return GH_ObjectResponse.Handled; // swallow — don't open preview card
                }

                // Download button → Save As dialog, also writes the prompt next to the copy
                if (!_displayDownloadBounds.IsEmpty
                    && _displayDownloadBounds.Contains(e.CanvasLocation)
                    && !string.IsNullOrEmpty(disp.LastImagePath))
                {
                    try
                    {
                        // Start folder for the dialog: the saved document's folder, then the
                        // image's own folder, then My Pictures.
                        string startDir = null;
                        var doc = Owner.OnPingDocument();
                        if (doc != null && !string.IsNullOrWhiteSpace(doc.FilePath))
                            startDir = System.IO.Path.GetDirectoryName(doc.FilePath);
                        if (startDir == null)
                            startDir = System.IO.Path.GetDirectoryName(disp.LastImagePath);
                        if (startDir == null)
                            startDir = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

                        using (var dlg = new SaveFileDialog())
                        {
                            dlg.Filter = "Image files (*.png;*.jpg)|*.png;*.jpg|All files (*.*)|*.*";
                            dlg.DefaultExt = "png";
                            dlg.FileName = System.IO.Path.GetFileName(disp.LastImagePath);
                            dlg.InitialDirectory = startDir;
                            if (dlg.ShowDialog() == DialogResult.OK)
                            {
                                // Overwrites any existing target, then writes the prompt as UTF-8
                                // beside it with a .txt extension (render.png gives render.txt). A
                                // null prompt writes an empty file.
                                System.IO.File.Copy(disp.LastImagePath, dlg.FileName, overwrite: true);
                                System.IO.File.WriteAllText(
                                    System.IO.Path.ChangeExtension(dlg.FileName, ".txt"),
                                    disp.LastPrompt ?? "",
                                    System.Text.Encoding.UTF8);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A copy that could not be written is told, not passed over as saved.
                        MessageBox.Show(ex.Message, "Download");
                    }
                    return GH_ObjectResponse.Handled; // swallow — don't open preview card
                }
            }

            return base.RespondToMouseDown(sender, e);
        }

        private GH_ObjectResponse HandleLoginDrawerClick(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Field clicks open editor ids 0 (email) and 1 (password).
            if (_fieldEmail.Contains(e.CanvasLocation))
            {
                BeginEdit(sender, 0);
                return GH_ObjectResponse.Handled;
            }
            if (_fieldPassword.Contains(e.CanvasLocation))
            {
                BeginEdit(sender, 1);
                return GH_ObjectResponse.Handled;
            }
            // Commits before logging in so the value in the open field takes part in the attempt.
            // Clicks while a sign-in is already running are ignored.
            if (_loginButtonBounds.Contains(e.CanvasLocation) && Comp != null && !Comp.IsBusy)
            {
                CommitEdit();
                DoLogin();
                return GH_ObjectResponse.Handled;
            }
            if (_drawerBounds.Contains(e.CanvasLocation))
                return GH_ObjectResponse.Handled;
            if (_editIdx >= 0) CommitEdit();
            return base.RespondToMouseDown(sender, e);
        }

        private GH_ObjectResponse HandleLoggedInDrawerClick(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Sets the busy flag, repaints and starts the animation timer, then fetches on the
            // thread pool. Completion is posted to the UI thread, where it clears the busy flag,
            // lays out and expires the solution so outputs recompute with the new list.
            if (_reloadListBounds.Contains(e.CanvasLocation) && Comp != null && !Comp.IsBusy)
            {
                Comp.IsBusy = true;
                _canvas?.Refresh();
                StartBusyRefreshTimer();

                _ = Task.Run(async () =>
                {
                    await Comp.FetchDeployedWorkflowsAsync().ConfigureAwait(false);
                    if (_canvas != null && !_canvas.IsDisposed)
                    {
                        _canvas.BeginInvoke(new Action(() =>
                        {
                            Comp.IsBusy = false;
                            StopBusyRefreshTimer();
                            Layout();
                            _canvas.Refresh();
                            Comp.ExpireSolution(true);
                        }));
                    }
                });
                return GH_ObjectResponse.Handled;
            }
            if (_logoutBounds.Contains(e.CanvasLocation) && Comp != null)
            {
                // Layout after logout swaps the drawer to the sign-in form.
                Comp.Logout();
                _valPassword = "";
                Layout();
                sender.Refresh();
                return GH_ObjectResponse.Handled;
            }
            // Remaining clicks inside the drawer are consumed.
            if (_drawerBounds.Contains(e.CanvasLocation))
                return GH_ObjectResponse.Handled;
            return base.RespondToMouseDown(sender, e);
        }

        public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender,
            GH_CanvasMouseEvent e)
        {
            // Double-click on preview slots → open preview window / media URL
            var runComp = Owner as CynezaRunComponent;
            // Slots come from the last Layout, so a double-click tests exactly the cards that were
            // drawn.
            if (runComp != null && _previewSlots.Count > 0)
            {
                foreach (var slot in _previewSlots)
                {
                    if (!slot.Bounds.Contains(e.CanvasLocation))
                        continue;

                    if (slot.Kind == PreviewSlotKind.Image)
                    {
                        // An image card opens its remote URL at the same index if one exists.
                        // Otherwise the in-memory bitmap is shown in a plain window.
                        string imgUrl = slot.Index < runComp.RunImageUrls.Count
                            ? runComp.RunImageUrls[slot.Index]
                            : null;
                        if (!string.IsNullOrEmpty(imgUrl))
                        {
                            CynezaMediaViewerForm.Show(imgUrl, MediaViewerKind.Image);
                        }
                        else if (slot.Index < runComp.RunPreviewBitmaps.Count)
                        {
                            var form = new Form
                            {
                                Text = "Image Preview",
                                StartPosition = FormStartPosition.CenterScreen,
                                BackColor = Color.Black,
                                Size = new Size(800, 600)
                            };
                            // Zoom mode fits the whole image inside the window while keeping its
                            // aspect ratio.
                            var pb = new PictureBox
                            {
                                Dock = DockStyle.Fill,
                                SizeMode = PictureBoxSizeMode.Zoom,
                                Image = runComp.RunPreviewBitmaps[slot.Index]
                            };
                            form.Controls.Add(pb);
                            form.Show();
                        }
                        return GH_ObjectResponse.Handled;
                    }

                    var url = slot.OpenUrl;
                    // A video or model card without a URL takes the double-click without doing
                    // anything.
                    if (string.IsNullOrWhiteSpace(url))
                        return GH_ObjectResponse.Handled;
                    if (slot.Kind == PreviewSlotKind.Video)
                    {
                        CynezaMediaViewerForm.Show(url, MediaViewerKind.Video);
                        return GH_ObjectResponse.Handled;
                    }
                    if (slot.Kind == PreviewSlotKind.Model3d)
                    {
                        CynezaMediaViewerForm.Show(url, MediaViewerKind.Model3d);
                        return GH_ObjectResponse.Handled;
                    }

                    // http(s) or file: — do not open via OS to avoid file-type pickers.
                    if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                        url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                        url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                    {
                        CynezaMediaViewerForm.Show(url, MediaViewerKind.Image);
                    }
                    return GH_ObjectResponse.Handled;
                }
            }

            // Params bar: double-click opens the slider connection menu.
            if (Owner is CynezaSolverComponent solverDoubleClick
                && !_paramsBarBounds.IsEmpty
                && _paramsBarBounds.Contains(e.CanvasLocation))
            {
                // Double-clicking the pill opens the slider menu at the mouse position in control
                // coordinates.
                ShowParamsContextMenu(sender, e.ControlLocation, solverDoubleClick);
                return GH_ObjectResponse.Handled;
            }

            // Double-clicks inside an open drawer are consumed so they don't reach the default
            // double-click handling.
            if (_drawerOpen &&
                (Comp != null || Owner is CynezaSolverComponent))
            {
                if (_drawerBounds.Contains(e.CanvasLocation))
                    return GH_ObjectResponse.Handled;
            }
            return base.RespondToMouseDoubleClick(sender, e);
        }

        public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Display preview hover highlight for Download / Show-in-Folder buttons
            bool prevHover = _displayDownloadHover || _displayShowInFolderHover;

            _displayDownloadHover     = false;
            _displayShowInFolderHover = false;

            var disp = Owner as CynezaDisplayComponent;
            if (disp != null && disp.DisplayImage != null)
            {
                // Download hover needs a displayed image; show-in-folder hover also needs a saved
                // path, matching when its icon is drawn.
                if (!_displayDownloadBounds.IsEmpty
                    && _displayDownloadBounds.Contains(e.CanvasLocation))
                    _displayDownloadHover = true;
                if (!_displayShowInFolderBounds.IsEmpty
                    && _displayShowInFolderBounds.Contains(e.CanvasLocation)
                    && !string.IsNullOrEmpty(disp.LastImagePath))
                    _displayShowInFolderHover = true;
            }

            if (prevHover != (_displayDownloadHover || _displayShowInFolderHover))
                sender.Refresh();

            return base.RespondToMouseMove(sender, e);
        }

        private void DoLogin()
        {
            if (Comp == null) return;
            // Values are copied before the async call, so later edits don't change an attempt
            // already running.
            var email = _valEmail;
            var password = _valPassword;
            Comp.IsBusy = true;
            _canvas?.Refresh();
            StartBusyRefreshTimer();
            _ = Task.Run(async () =>
            {
                // SignInAsync returns an error string, null on success. The solution is expired
                // only on success, so a failed attempt does not recompute downstream.
                var err = await Comp.SignInAsync(email, password);
                if (_canvas != null && !_canvas.IsDisposed)
                {
                    _canvas.BeginInvoke(new System.Action(() =>
                    {
                        StopBusyRefreshTimer();
                        _valPassword = "";
                        Layout();
                        _canvas.Refresh();
                        if (err == null) Comp.ExpireSolution(true);
                    }));
                }
            });
        }

        private void StartBusyRefreshTimer()
        {
            // Calling this while the timer runs does nothing, so Render can call it on every pass.
            if (_busyRefreshTimer != null) return;
            // 80 ms gives about 12 repaints a second, which drives the dash animation in
            // DrawLoadingAgent from Environment.TickCount.
            _busyRefreshTimer = new System.Windows.Forms.Timer { Interval = 80 };
            _busyRefreshTimer.Tick += (s, a) =>
            {
                var acc = Comp;
                bool accountBusy = acc != null && acc.IsBusy;
                bool executing = (Owner as CynezaRunComponent)?.IsExecuting == true
                              || (Owner as CynezaSolverComponent)?.IsExecuting == true;
                // The timer stops itself once no account busy flag and no run or solver executing
                // flag is set.
                if (!accountBusy && !executing)
                {
                    StopBusyRefreshTimer();
                    return;
                }
                _canvas?.Refresh();
            };
            _busyRefreshTimer.Start();
        }

        private void StopBusyRefreshTimer()
        {
            // Setting the field to null lets StartBusyRefreshTimer create a new timer later.
            if (_busyRefreshTimer == null) return;
            _busyRefreshTimer.Stop();
            _busyRefreshTimer.Dispose();
            _busyRefreshTimer = null;
        }

        // --- editor plumbing ---

        private void BeginEdit(GH_Canvas canvas, int idx)
        {
            // Clicking the field already being edited keeps the current text and caret.
            if (_editIdx == idx) return;
            // Opening another field first saves the one that was open, so clicking from email to
            // password keeps the typed email.
            CommitEdit();
            _editIdx = idx;
            switch (idx)
            {
                case 0: _editText = _valEmail; break;
                case 1: _editText = _valPassword; break;
                case 10: _editText = _valSteps; break;
                case 11: _editText = _valMaxTime; break;
                default: _editText = ""; break;
            }
            // The caret starts at the end of the existing text.
            _cursorPos = _editText.Length;
            _cursorVisible = true;
            _canvas = canvas;
            // A 1 × 1 borderless TextBox at (-10, -10) has no visible presence but can own
            // keyboard focus.
            _focusSink = new TextBox
            {
                Size = new Size(1, 1),
                Location = new Point(-10, -10),
                BorderStyle = BorderStyle.None,
                TabStop = false,
            };
            _focusSink.KeyDown += OnSinkKeyDown;
            _focusSink.KeyPress += OnSinkKeyPress;
            _focusSink.LostFocus += OnSinkLostFocus;
            // Marking every key as an input key lets arrows, Tab and Enter reach KeyDown instead
            // of being taken as form navigation.
            _focusSink.PreviewKeyDown += (s, e) => e.IsInputKey = true;
            canvas.Controls.Add(_focusSink);

            // The caret blinks every 530 ms by toggling visibility and repainting.
            _cursorTimer = new System.Windows.Forms.Timer { Interval = 530 };
            _cursorTimer.Tick += (s, e) =>
            {
                _cursorVisible = !_cursorVisible;
                _canvas?.Refresh();
            };
            _cursorTimer.Start();

            canvas.Refresh();
            // Focus is requested through a posted call, after the mouse-down handling has
            // returned. The check skips it if the editor was closed in between.
            canvas.BeginInvoke(new System.Action(() =>
            {
                if (_focusSink != null && !_focusSink.IsDisposed)
                    _focusSink.Focus();
            }));
        }

        private void OnSinkKeyDown(object sender, KeyEventArgs e)
        {
            // Editing keys change _editText at the caret. Keys left unhandled return early, so
            // printable characters reach OnSinkKeyPress instead.
            if (_editIdx < 0) return;
            switch (e.KeyCode)
            {
                case Keys.Back:
                    // Backspace on "abc" with the caret at 2 gives "ac" with the caret at 1.
                    // Delete removes the character after the caret and leaves the caret in place.
                    if (_cursorPos > 0) { _editText = _editText.Remove(_cursorPos - 1, 1); _cursorPos--; }
                    break;
                case Keys.Delete:
                    if (_cursorPos < _editText.Length) _editText = _editText.Remove(_cursorPos, 1);
                    break;
                case Keys.Left:
                    if (_cursorPos > 0) _cursorPos--;
                    break;
                case Keys.Right:
                    if (_cursorPos < _editText.Length) _cursorPos++;
                    break;
                case Keys.Home:
                    _cursorPos = 0;
                    break;
                case Keys.End:
                    _cursorPos = _editText.Length;
                    break;
                // Enter commits. On a signed-out, idle account card it also signs in, so Enter in
                // either field submits the form.
                case Keys.Enter:
                    e.SuppressKeyPress = true;
                    CommitEdit();
                    if (Comp != null && !Comp.IsLoggedIn && !Comp.IsBusy)
                        DoLogin();
                    return;

                // Escape closes the editor without saving what was typed.
                case Keys.Escape:
                    e.SuppressKeyPress = true;
                    KillEditor();
                    return;
                case Keys.Tab:
                {
                    e.SuppressKeyPress = true;
                    int nextIdx;
                    // Tab toggles between the two solver fields (10 and 11). For the login fields,
                    // (idx + 1) % 2 swaps 0 and 1.
                    if (_editIdx == 10) nextIdx = 11;
                    else if (_editIdx == 11) nextIdx = 10;
                    else nextIdx = (_editIdx + 1) % 2;
                    CommitEdit();
                    if (_canvas != null) BeginEdit(_canvas, nextIdx);
                    return;
                }
                case Keys.V:
                    // Ctrl+V inserts clipboard text at the caret with line breaks removed, since
                    // fields hold one line. A plain V returns early and is typed by KeyPress.
                    if (e.Control && Clipboard.ContainsText())
                    {
                        var txt = Clipboard.GetText().Replace("\r", "").Replace("\n", "");
                        _editText = _editText.Insert(_cursorPos, txt);
                        _cursorPos += txt.Length;
                    }
                    else return;
                    break;
                case Keys.A:
                    // Ctrl+A only moves the caret to the end; the editor has no selection.
                    if (e.Control) { _cursorPos = _editText.Length; }
                    else return;
                    break;
                default:
                    return;
            }
            // Every handled key shows the caret again and suppresses KeyPress, so the same key is
            // not inserted twice.
            _cursorVisible = true;
            e.Handled = true;
            e.SuppressKeyPress = true;
            _canvas?.Refresh();
        }

        private void OnSinkKeyPress(object sender, KeyPressEventArgs e)
        {
            if (_editIdx < 0) return;
            // Control characters (Backspace, Enter, Ctrl combinations) are left to OnSinkKeyDown.
            if (char.IsControl(e.KeyChar)) return;
            _editText = _editText.Insert(_cursorPos, e.KeyChar.ToString());
            _cursorPos++;
            _cursorVisible = true;
            e.Handled = true;
            _canvas?.Refresh();
        }

        private void OnSinkLostFocus(object sender, EventArgs e)
        {
            // The commit is posted rather than run inside the focus event, because the commit
            // disposes the very control raising the event. It commits only the field that lost
            // focus: a click on another field has opened that field's editor by the time it runs.
            if (_canvas != null && !_canvas.IsDisposed)
                _canvas.BeginInvoke(new System.Action(() => { if (sender == _focusSink) CommitEdit(); }));
        }

        private void CommitEdit()
        {
            // Copies the working text into the field buffer. For the solver fields it also parses
            // an integer into the component; "12a" stays shown while IterSteps keeps its previous
            // value.
            if (_editIdx < 0) return;
            switch (_editIdx)
            {
                case 0: _valEmail = _editText; break;
                case 1: _valPassword = _editText; break;
                case 10:
                    _valSteps = _editText;
                    if (Owner is CynezaSolverComponent solverComp &&
                        int.TryParse(_editText, out int newSteps))
                        solverComp.IterSteps = newSteps;
                    break;
                case 11:
                    _valMaxTime = _editText;
                    if (Owner is CynezaSolverComponent maxTimeSolver &&
                        int.TryParse(_editText, out int newMaxTime))
                        maxTimeSolver.IterMaxTime = newMaxTime;
                    break;
            }
            // Closing the editor is the last step, after the value has been saved.
            KillEditor();
        }

        private void KillEditor()
        {
            // Each step checks for null, because Layout calls this whether or not an editor is
            // open.
            if (_cursorTimer != null) { _cursorTimer.Stop(); _cursorTimer.Dispose(); _cursorTimer = null; }
            if (_focusSink != null)
            {
                // Handlers are removed before disposal so no late key or focus event can reach a
                // closed editor.
                _focusSink.KeyDown -= OnSinkKeyDown;
                _focusSink.KeyPress -= OnSinkKeyPress;
                _focusSink.LostFocus -= OnSinkLostFocus;
                if (_canvas != null && !_canvas.IsDisposed)
                    _canvas.Controls.Remove(_focusSink);
                _focusSink.Dispose();
                _focusSink = null;
            }
            // Resetting to -1 marks that no field is being edited, which every editor method
            // checks.
            _editIdx = -1;
            _editText = "";
            _cursorPos = 0;
            _canvas?.Refresh();
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            CynezaCanvasBranding.PaintDuringGhRender(canvas);
            // The Objects pass paints the card and what hangs below it; the Wires pass adds the
            // slider links; the Overlay pass adds the selection ring, the diff highlights and the
            // panel scan.
            if (channel == GH_CanvasChannel.Objects)
            {
                _canvas = canvas;
                CynezaSkinOverride.ApplyAndScheduleRestore(canvas);

                // Button hover / busy-state animation — keep refreshing while any animation is active.
                // Account:  Comp.IsBusy     covers loading, sign-in, auth-check phases.
                // Run:      IsExecuting      covers "Running…" agent spinner.
                // Solver:   IsExecuting      covers "Stepping…" agent spinner.
                if (((Owner as CynezaRunComponent)?.IsExecuting == true)
                    || (Owner as CynezaSolverComponent)?.IsExecuting == true
                    || (Comp?.IsBusy == true))
                {
                    // Starting the timer from every render keeps busy animations moving even when
                    // the busy state was set from outside these attributes.
                    StartBusyRefreshTimer();
                }

                var runComp = Owner as CynezaRunComponent;

                graphics.SmoothingMode      = SmoothingMode.AntiAlias;
                graphics.TextRenderingHint  = TextRenderingHint.ClearTypeGridFit;
                RenderBlock(graphics);

                // At most one preview is drawn, in the order run result, display image, review
                // card, matching the rectangles Layout kept.
                if (runComp != null && runComp.HasLastResult && !_runPreviewBounds.IsEmpty)
                    RenderRunPreview(graphics, runComp);
                else
                {
                    var disp = Owner as CynezaDisplayComponent;
                    if (disp != null && !_runPreviewBounds.IsEmpty)
                        RenderDisplayPreview(graphics, disp);
                    else
                    {
                        var vg = Owner as CynezaGroupReaderComponent;
                        if (vg != null && vg.IsInReviewMode && !_vgraphPreviewBounds.IsEmpty)
                            RenderVGraphPreview(graphics, vg);
                    }
                }

                if (_drawerOpen && Comp != null)
                {
                    if (!Comp.IsLoggedIn)
                        RenderLoginDrawer(graphics);
                    else
                        RenderLoggedInDrawer(graphics);
                }
                else if (_drawerOpen && Owner is CynezaSolverComponent)
                {
                    RenderSolverDrawer(graphics);
                }

                // The balloon is drawn last in this pass, so it sits above the card.
                DrawMessageBalloon(graphics);
            }
            else if (channel == GH_CanvasChannel.Wires)
            {
                // Default wire rendering plus the solver's slider links.
                base.Render(canvas, graphics, channel);

                if (Owner is CynezaSolverComponent linkSolver && linkSolver.BoundSliderGuids.Count > 0)
                    RenderParamLinks(graphics, linkSolver);
            }
            else if (channel == GH_CanvasChannel.Overlay)
            {
                if (Selected)
                {
                    // The ring follows the full Bounds, so it also encloses the pill, the open
                    // drawer or the preview cards.
                    var outer = RectangleF.Inflate(Bounds, 3, 3);
                    using (var path = CynezaDrawing.CreateRoundedPath(outer.X, outer.Y, outer.Width, outer.Height, 10f))
                    using (var sp = new Pen(CynezaDrawing.BrandPrimary, 2f))
                        graphics.DrawPath(sp, path);
                }
                if (Owner is CynezaGroupReaderComponent vgr && vgr.IsInReviewMode && vgr.PendingDiff != null)
                    RenderVGraphOverlays(graphics, vgr);

                // The scan runs here, at most once per layout, because _replacePending is cleared
                // after a complete pass.
                ReplaceConnectedPanelAttributes(canvas);
            }
        }

        private void RenderParamLinks(Graphics g, CynezaSolverComponent solver)
        {
            var doc = Owner.OnPingDocument();
            if (doc == null) return;

            bool selected = Selected;
            // The selected owner gets the thick arrow pen and an enlarged target, so its links
            // stand out.
            Pen wirePen = selected ? _paramLinkWireThick : _paramLinkWireThin;

            if (solver.BoundSliderGuids.Count == 0) return;

            float ax = _paramsBarOrigin.X;
            float ay = _paramsBarOrigin.Y;

            // Bound sliders are sorted by the x of their centre, so wires from neighbouring
            // anchors go to neighbouring sliders without crossing. Sliders no longer found in the
            // document are dropped.
            var entries = new List<(Guid guid, float sliderCenterX)>();
            foreach (var sliderGuid in solver.BoundSliderGuids)
            {
                var obj = doc.FindObject(sliderGuid, true);
                if (obj?.Attributes == null) continue;
                float cx = obj.Attributes.Bounds.X + obj.Attributes.Bounds.Width * 0.5f;
                entries.Add((sliderGuid, cx));
            }
            entries.Sort((a, b) => a.sliderCenterX.CompareTo(b.sliderCenterX));

            for (int i = 0; i < entries.Count; i++)
            {
                var sliderGuid = entries[i].guid;
                var obj = doc.FindObject(sliderGuid, true);
                if (obj?.Attributes == null) continue;

                // Evenly spaced anchors across the params capsule, ordered by target x.
                float jitter = entries.Count <= 1 ? ax : ax + (i - (entries.Count - 1) / 2f) * ParamsWireSourceSpacing;
                var anchor = new PointF(jitter, ay);
                var tgtBox = obj.Attributes.Bounds;
                // Inflating the slider box by 5 px ends the thick wire's arrowhead just outside
                // the slider instead of on its border.
                if (selected) tgtBox.Inflate(5, 5);

                using (var path = ParamLinkWirePath(anchor, tgtBox))
                    if (path != null) g.DrawPath(wirePen, path);
            }
        }

        private static GraphicsPath ParamLinkWirePath(PointF anchor, RectangleF target)
        {
            // The wire ends at the point of the slider box nearest the anchor. Both control points
            // are moved half the vertical distance (at least 5) toward each other: an anchor at y
            // 100 and an end at y 300 put both control points at y 200.
            var endP = GH_GraphicsUtil.BoxClosestPoint(anchor, target);
            float strokeY = Math.Abs(anchor.Y - endP.Y);
            if (strokeY < 5f) strokeY = 5f;
            var path = new GraphicsPath();
            path.AddBezier(
                anchor,
                new PointF(anchor.X, anchor.Y + strokeY * 0.5f),
                new PointF(endP.X, endP.Y - strokeY * 0.5f),
                endP);
            return path;
        }

        private static CustomLineCap ParamLinkArrowCap()
        {
            var arrow = new GraphicsPath();
            // A small open V drawn as the end cap, in units of the pen width, so its size follows
            // the 3 px pen.
            arrow.AddLines(new[] { new PointF(-2f, -2f), new PointF(0f, 0f), new PointF(2f, -2f) });
            var cap = new CustomLineCap(null, arrow, LineCap.ArrowAnchor);
            cap.SetStrokeCaps(LineCap.Flat, LineCap.Flat);
            arrow.Dispose();
            return cap;
        }

        private static Pen CreateParamLinkWirePen(float width, int alpha)
        {
            // Fixed wire colour with the given alpha. Only pens 2 px or wider get the arrow cap;
            // thinner ones end in a round anchor.
            var pen = new Pen(Color.FromArgb(alpha, 200, 0, 90), width);
            pen.StartCap = LineCap.Round;
            if (width >= 2f)
                pen.CustomEndCap = ParamLinkArrowCap();
            else
                pen.EndCap = LineCap.RoundAnchor;
            return pen;
        }

        // --- rendering ---

        private void RenderBlock(Graphics g)
        {
            // Draws from the card's own size, not Bounds, so the pill, drawer and previews don't
            // stretch the card.
            float h = _mainBlockHeight;
            float w = _mainBlockWidth;
            float r = Padding;
            float x = Pivot.X;
            float y = Pivot.Y;

            using (var shadowPath = CynezaDrawing.CreateRoundedPath(x + CynezaDrawing.ShadowOffset, y + CynezaDrawing.ShadowOffset, w, h, r))
            using (var shadow = new SolidBrush(CynezaDrawing.ShadowColor))
                g.FillPath(shadow, shadowPath);

            using (var cardPath = CynezaDrawing.CreateRoundedPath(x, y, w, h, r))
            {
                using (var bg = new SolidBrush(CynezaDrawing.CardBg))
                    g.FillPath(bg, cardPath);
                using (var accentGrad = new LinearGradientBrush(
                    new PointF(x, y), new PointF(x + w, y + h),
                    Color.FromArgb(18, 255, 255, 255), Color.FromArgb(6, 255, 255, 255)))
                    g.FillPath(accentGrad, cardPath);
            }

            // Collapse handle: a 22 × 12 pill with a down triangle. It has no hit rectangle in
            // this class.
            float handleX = x + Padding;
            float handleY = y + Padding;
            float handleW = 22f;
            float handleH = 12f;

            using (var handlePath = CynezaDrawing.CreateRoundedPath(handleX, handleY, handleW, handleH,
                handleH * 0.5f))
            {
                using (var handleBg = new SolidBrush(CynezaDrawing.HandleBg))
                    g.FillPath(handleBg, handlePath);
                using (var handleGrad = new LinearGradientBrush(
                    new PointF(handleX, handleY), new PointF(handleX + handleW, handleY + handleH),
                    Color.FromArgb(25, 255, 255, 255), Color.FromArgb(13, 255, 255, 255)))
                    g.FillPath(handleGrad, handlePath);
                using (var border = new Pen(Color.FromArgb(40, 255, 255, 255), 0.5f))
                    g.DrawPath(border, handlePath);
            }

            float cx = handleX + handleW * 0.5f;
            float cy = handleY + handleH * 0.5f;
            var triPts = new PointF[]
            {
                new PointF(cx - 3, cy - 2.5f),
                new PointF(cx + 3, cy - 2.5f),
                new PointF(cx, cy + 2.5f),
            };
            using (var triBrush = new SolidBrush(Color.FromArgb(200, 156, 163, 175)))
                g.FillPolygon(triBrush, triPts);

            // The title uses NickName, then Name, then a fallback, upper-cased and cut with an
            // ellipsis when too long.
            string title = (Owner.NickName ?? Owner.Name ?? "Cyneza").ToUpperInvariant();
            float titleX = handleX + handleW + 5f;
            bool hasAccount = Comp != null;
            bool isSolver = Owner is CynezaSolverComponent;
            float infoReserve = 0f;
            // Reserve = (card right − 8) − info left + 4 = 14 + 4 = 18 px, so the title stops 4 px
            // before the info button.
            if (isSolver && !_solverInfoButtonBounds.IsEmpty)
                infoReserve = Pivot.X + _mainBlockWidth - 8f - _solverInfoButtonBounds.X + 4f;
            float titleRightEnd = Pivot.X + w - 8f - infoReserve;
            RectangleF titleRect = new RectangleF(titleX, y + 8f, titleRightEnd - titleX, handleH);
            using (var sf = new StringFormat
            {
                Alignment = StringAlignment.Near,
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter,
            })
                g.DrawString(title, CynezaDrawing.TitleFont, CynezaDrawing.TitleBrush, titleRect, sf);

            // Evaluating-time strip immediately above the block (top-right).
            double timeMs = GetDisplayProcessorTimeMs();
            // Processor time with one decimal, for example "12.3 ms", right-aligned in a strip
            // above the card.
            string timeText = timeMs.ToString("F1") + " ms";
            var timeRect = new RectangleF(Pivot.X, Pivot.Y - 2f - StatusRowH, _mainBlockWidth, StatusRowH);
            using (var timeFormat = new StringFormat
            {
                Alignment = StringAlignment.Far,
                LineAlignment = StringAlignment.Center,
            })
            using (var timeBrush = new SolidBrush(Color.FromArgb(140, 120, 125, 135)))
                g.DrawString(timeText, CynezaDrawing.ParamFont, timeBrush, timeRect, timeFormat);

            if (hasAccount || Owner is CynezaSolverComponent)
            {
                // Three 2 px dots, 3.5 px apart, starting 3 px into the menu rectangle; the brand
                // colour marks an open drawer.
                float btnX = _menuButtonBounds.Left + 3f;
                float btnY = _menuButtonBounds.Y + (_menuButtonBounds.Height - 2f) * 0.5f;
                using (var dotBrush = new SolidBrush(
                    _drawerOpen ? CynezaDrawing.BrandPrimary : Color.FromArgb(180, 156, 163, 175)))
                {
                    for (int di = 0; di < 3; di++)
                        g.FillEllipse(dotBrush, btnX + di * 3.5f, btnY, 2f, 2f);
                }
            }

            // Solver: small ⓘ info button in the top-right header
            if (Owner is CynezaSolverComponent && !_solverInfoButtonBounds.IsEmpty)
            {
                var ibb = _solverInfoButtonBounds;
                using (var infoPath = CynezaDrawing.CreateRoundedPath(ibb.X, ibb.Y, ibb.Width, ibb.Height, ibb.Height * 0.5f))
                using (var infoBg = new SolidBrush(Color.FromArgb(60, 255, 255, 255)))
                    g.FillPath(infoBg, infoPath);
                using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                using (var infoText = new SolidBrush(Color.FromArgb(180, 255, 255, 255)))
                    g.DrawString("?", CynezaDrawing.DrawerLabelFont, infoText, ibb, sf);
            }

            // Signed-in account cards show a green dot 8 px from the right edge and "connected"
            // right-aligned to end 6 px before it, on the title row.
            if (hasAccount && Comp != null && Comp.IsLoggedIn)
            {
                float statusIndicatorW = 4.5f;
                float statusY = y + 8f + handleH * 0.5f;
                float statusX = Pivot.X + w - 8f - statusIndicatorW;
                using (var dotBrush = new SolidBrush(Color.FromArgb(200, 80, 200, 120)))
                    g.FillEllipse(dotBrush, statusX - statusIndicatorW * 0.5f, statusY - statusIndicatorW * 0.5f, statusIndicatorW, statusIndicatorW);
                float infoH = handleH;
                float infoY = y + 8f;
                float infoX = Pivot.X + 8f;
                float infoW = statusX - Pivot.X - 8f - 6f;
                var infoRect = new RectangleF(infoX, infoY, infoW, infoH);
                using (var sf = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center })
                    g.DrawString("connected", CynezaDrawing.StatusFont, CynezaDrawing.StatusBrush, infoRect, sf);

            }

            using (var inSf = new StringFormat
            {
                Alignment = StringAlignment.Near,
                LineAlignment = StringAlignment.Center,
                FormatFlags = StringFormatFlags.NoWrap,
            })
            using (var outSf = new StringFormat
            {
                Alignment = StringAlignment.Far,
                LineAlignment = StringAlignment.Center,
                FormatFlags = StringFormatFlags.NoWrap,
            })
            {
                foreach (var param in Owner.Params)
                {
                    // Labels follow the pivots Layout set, so changing stub placement there moves
                    // the labels too.
                    float py = param.Attributes.Pivot.Y;
                    if (param.Attributes.HasInputGrip)
                    {
                        string name = param.Name ?? param.NickName ?? "?";
                        DrawHandle(g, x - 6f - HandleW, py - 4f);
                        // Input labels start 10 px inside the card and may use 40% of its width.
                        var labelRect = new RectangleF(x + 10f, py - 7f, w * 0.4f, 14f);
                        g.DrawString(name, CynezaDrawing.ParamFont, CynezaDrawing.ParamBrush, labelRect, inSf);
                    }
                    else if (param.Attributes.HasOutputGrip)
                    {
                        string name = param.Name ?? param.NickName ?? "?";
                        DrawHandle(g, x + w + 6f, py - 4f);
                        // Stop labels before the menu button strip
                        float clipRightEdge = hasAccount ? (_menuButtonBounds.Right) : (x + w - 8f);
                        // Output labels are right-aligned in the span from 55% of the width to
                        // that edge.
                        float rightLabelLeft = x + w * 0.55f;
                        float labelW = clipRightEdge - rightLabelLeft;
                        var outputLabelRect = new RectangleF(rightLabelLeft, py - 7f, labelW, 14f);
                        g.DrawString(name, CynezaDrawing.ParamFont, CynezaDrawing.ParamBrush, outputLabelRect, outSf);
                    }
                }
            }

            if (_paramsBarBounds.IsEmpty == false)
                DrawParamsBar(g, _paramsBarBounds);

            // Loading overlays in priority order: run executing, solver executing, then a
            // signed-in account busy fetching workflows. The sign-in wait is shown inside the
            // drawer instead.
            if (Owner is CynezaRunComponent && ((CynezaRunComponent)Owner).IsExecuting)
            {
                var phBounds = new RectangleF(Pivot.X, Pivot.Y, Bounds.Width, _mainBlockHeight);
                DrawLoadingAgent(g, phBounds, "Running…");
            }
            else if (Owner is CynezaSolverComponent && ((CynezaSolverComponent)Owner).IsExecuting)
            {
                var phBounds = new RectangleF(Pivot.X, Pivot.Y, Bounds.Width, _mainBlockHeight);
                DrawLoadingAgent(g, phBounds, ((CynezaSolverComponent)Owner).LoadingStatusText);
            }
            else if (Comp != null && Comp.IsLoggedIn && Comp.IsBusy)
            {
                var phBounds = new RectangleF(x, y, w, h);
                DrawLoadingAgent(g, phBounds, "Loading workflows…");
            }

            if (Owner.Locked)
            {
                // A locked owner gets a translucent dark layer over the card only.
                using (var lockBrush = new SolidBrush(Color.FromArgb(80, 40, 40, 40)))
                using (var cardPath = CynezaDrawing.CreateRoundedPath(x, y, w, h, r))
                    g.FillPath(lockBrush, cardPath);
            }
        }

        private void RenderRunPreview(Graphics g, CynezaRunComponent runComp)
        {
            // A zero-size preview is skipped, which covers layouts that set none.
            if (_runPreviewBounds.Width <= 0 || _runPreviewBounds.Height <= 0) return;

            // No slots means the result had no media, so the result text is drawn in a 6 px inset.
            if (_previewSlots.Count == 0)
            {
                DrawPreviewChromeCard(g, _runPreviewBounds);
                float pad = 6f;
                var inner = new RectangleF(
                    _runPreviewBounds.X + pad,
                    _runPreviewBounds.Y + pad,
                    _runPreviewBounds.Width - pad * 2f,
                    _runPreviewBounds.Height - pad * 2f);
                DrawRunTextPreview(g, inner, runComp.LastResult ?? "", runComp);
                return;
            }

            const float innerCorner = CynezaDrawing.MediaPreviewCornerRadius;
            foreach (var slot in _previewSlots)
            {
                var r = slot.Bounds;
                // Each slot gets a plain card fill before its content, so transparent images and
                // the placeholders sit on the card colour.
                using (var path = CynezaDrawing.CreateRoundedPath(r.X, r.Y, r.Width, r.Height, innerCorner))
                using (var chrome = new SolidBrush(CynezaDrawing.CardBg))
                    g.FillPath(chrome, path);

                switch (slot.Kind)
                {
                    case PreviewSlotKind.Image:
                        // The index is checked again because the bitmap list is read fresh here
                        // while the slots come from the last Layout.
                        if (slot.Index < runComp.RunPreviewBitmaps.Count)
                            DrawBitmapCoverClippedRounded(g, r, innerCorner, runComp.RunPreviewBitmaps[slot.Index]);
                        break;
                    case PreviewSlotKind.Video:
                        DrawRunVideoPreview(g, r, innerCorner, new CynezaRunPreviewInfo
                        {
                            Kind = CynezaRunPreviewKind.Video,
                            OpenUrl = slot.OpenUrl
                        });
                        break;
                    case PreviewSlotKind.Model3d:
                        DrawRunModel3dPreview(g, r, innerCorner, new CynezaRunPreviewInfo
                        {
                            Kind = CynezaRunPreviewKind.Model3d,
                            OpenUrl = slot.OpenUrl
                        });
                        break;
                }
            }
        }

        private static void DrawPreviewChromeCard(Graphics g, RectangleF bounds)
        {
            float innerR = CynezaDrawing.MediaPreviewCornerRadius;
            // Same shadow, fill and faint diagonal sheen as the main card, with the media corner
            // radius.
            using (var shadowPath = CynezaDrawing.CreateRoundedPath(bounds.X + CynezaDrawing.ShadowOffset, bounds.Y + CynezaDrawing.ShadowOffset, bounds.Width, bounds.Height, innerR))
            using (var shadow = new SolidBrush(CynezaDrawing.ShadowColor))
                g.FillPath(shadow, shadowPath);
            using (var path = CynezaDrawing.CreateRoundedPath(bounds.X, bounds.Y, bounds.Width, bounds.Height, innerR))
            {
                using (var cardBrush = new SolidBrush(CynezaDrawing.CardBg))
                    g.FillPath(cardBrush, path);
                using (var accentGrad = new LinearGradientBrush(
                    new PointF(bounds.X, bounds.Y),
                    new PointF(bounds.Right, bounds.Bottom),
                    Color.FromArgb(12, 255, 255, 255), Color.FromArgb(4, 255, 255, 255)))
                    g.FillPath(accentGrad, path);
            }
        }

        /// <summary>Scales bitmap to cover <paramref name="rect"/>, centers crop, clips to rounded rect.</summary>
        private static void DrawBitmapCoverClippedRounded(
            Graphics g, RectangleF rect, float cornerR, Bitmap bmp)
        {
            // Zero-size bitmaps are skipped before the scale division.
            if (bmp.Width <= 0 || bmp.Height <= 0)
                return;

            float scaleX = rect.Width / bmp.Width;
            float scaleY = rect.Height / bmp.Height;
            // Cover scaling takes the larger ratio so the image fills the card and is trimmed at
            // its centre: a 1000 × 500 image in a 420 × 315 card scales by 0.63 to 630 × 315,
            // losing 105 px on each side.
            float scale = Math.Max(scaleX, scaleY);
            float drawW = bmp.Width * scale;
            float drawH = bmp.Height * scale;
            float offX = rect.X + (rect.Width - drawW) * 0.5f;
            float offY = rect.Y + (rect.Height - drawH) * 0.5f;

            using (var path = CynezaDrawing.CreateRoundedPath(rect.X, rect.Y, rect.Width, rect.Height, cornerR))
            using (var clip = new Region(path))
            {
                // Saving and restoring the graphics state in finally keeps the rounded clip from
                // affecting later drawing, even if DrawImage throws.
                var st = g.Save();
                try
                {
                    g.SetClip(clip, CombineMode.Replace);
                    g.DrawImage(bmp, offX, offY, drawW, drawH);
                }
                finally
                {
                    g.Restore(st);
                }
            }
        }

        private static void DrawRunTextPreview(Graphics g, RectangleF inner, string result,
            CynezaRunComponent runComp)
        {
            // Empty results show "OK" or "No result" according to LastSuccess. Texts over 200
            // characters are cut to 197 plus "...", exactly 200.
            string displayText = string.IsNullOrEmpty(result)
                ? (runComp.LastSuccess ? "OK" : "No result")
                : result;

            if (displayText.Length > 200)
                displayText = displayText.Substring(0, 197) + "...";
            using (var sf = new StringFormat
            {
                Alignment = StringAlignment.Near,
                LineAlignment = StringAlignment.Near,
                Trimming = StringTrimming.EllipsisCharacter,
                FormatFlags = StringFormatFlags.LineLimit,
            })
                g.DrawString(displayText, CynezaDrawing.DrawerValueFont,
                    CynezaDrawing.DrawerValueBrush, inner, sf);
        }

        private static void DrawRunVideoPreview(Graphics g, RectangleF inner, float cornerR,
            CynezaRunPreviewInfo preview)
        {
            using (var bgPath = CynezaDrawing.CreateRoundedPath(inner.X, inner.Y, inner.Width, inner.Height, cornerR))
            using (var bg = new SolidBrush(CynezaDrawing.WorkflowItemBg))
                g.FillPath(bg, bgPath);

            // Play icon: a ring whose radius is 12% of the shorter side, centred at 42% of the
            // height, with a triangle in it. The label sits at 62% and the hint at 74%.
            float cx = inner.X + inner.Width * 0.5f;
            float cy = inner.Y + inner.Height * 0.42f;
            float circleR = Math.Min(inner.Width, inner.Height) * 0.12f;
            using (var pen = new Pen(CynezaDrawing.BrandPrimary, 1.8f))
                g.DrawEllipse(pen, cx - circleR, cy - circleR, circleR * 2, circleR * 2);

            var triangle = new[]
            {
                new PointF(cx - circleR * 0.35f, cy - circleR * 0.55f),
                new PointF(cx - circleR * 0.35f, cy + circleR * 0.55f),
                new PointF(cx + circleR * 0.55f, cy)
            };
            using (var tri = new SolidBrush(CynezaDrawing.BrandPrimary))
                g.FillPolygon(tri, triangle);

            string label = "Video output";
            // The hint invites a double-click only when the card has a URL to open.
            string hint = string.IsNullOrEmpty(preview.OpenUrl)
                ? "Embedded or stream — check full Result"
                : "Double-click to play (embedded player)";
            using (var sfLabel = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Near
            })
            {
                var labelRect = new RectangleF(inner.X, inner.Y + inner.Height * 0.62f, inner.Width, ButtonH);
                g.DrawString(label, CynezaDrawing.DrawerValueFont, CynezaDrawing.DrawerValueBrush, labelRect, sfLabel);
                var hintRect = new RectangleF(inner.X, inner.Y + inner.Height * 0.74f, inner.Width, 14f);
                g.DrawString(hint, CynezaDrawing.WorkflowItemFont, CynezaDrawing.DrawerLabelBrush, hintRect, sfLabel);
            }
        }

        private static void DrawRunModel3dPreview(Graphics g, RectangleF inner, float cornerR,
            CynezaRunPreviewInfo preview)
        {
            using (var bgPath = CynezaDrawing.CreateRoundedPath(inner.X, inner.Y, inner.Width, inner.Height, cornerR))
            using (var bg = new SolidBrush(CynezaDrawing.WorkflowItemBg))
                g.FillPath(bg, bgPath);

            float cx = inner.X + inner.Width * 0.5f;
            float cy = inner.Y + inner.Height * 0.40f;
            // Model icon: a hexagonal outline with two inner lines, sized at 18% of the shorter
            // side and centred at 40% of the height.
            float box = Math.Min(inner.Width, inner.Height) * 0.18f;

            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var pen = new Pen(CynezaDrawing.BrandPrimary, 1.6f) { LineJoin = LineJoin.Round })
            {
                // Isometric cube outline
                g.DrawPolygon(pen, new[]
                {
                    new PointF(cx, cy - box),
                    new PointF(cx + box * 0.95f, cy - box * 0.2f),
                    new PointF(cx + box * 0.95f, cy + box * 0.75f),
                    new PointF(cx, cy + box),
                    new PointF(cx - box * 0.95f, cy + box * 0.75f),
                    new PointF(cx - box * 0.95f, cy - box * 0.2f),
                });
                g.DrawLine(pen, cx, cy - box, cx, cy + box);
                g.DrawLine(pen, cx - box * 0.95f, cy - box * 0.2f, cx + box * 0.95f, cy + box * 0.75f);
            }

            string label = "3D model (glTF / mesh)";
            string hint = string.IsNullOrEmpty(preview.OpenUrl)
                ? "URL in JSON — see Result"
                : "Double-click preview to open file/URL";
            using (var sfLabel = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Near
            })
            {
                var labelRect = new RectangleF(inner.X, inner.Y + inner.Height * 0.62f, inner.Width, ButtonH);
                g.DrawString(label, CynezaDrawing.DrawerValueFont, CynezaDrawing.DrawerValueBrush, labelRect, sfLabel);
                var hintRect = new RectangleF(inner.X, inner.Y + inner.Height * 0.74f, inner.Width, 14f);
                g.DrawString(hint, CynezaDrawing.WorkflowItemFont, CynezaDrawing.DrawerLabelBrush, hintRect, sfLabel);
            }
        }

        /// <summary>
        /// Accepts raw Base64 or a data URL (<c>data:image/png;base64,...</c>).
        /// </summary>
        private static Bitmap TryDecodeBitmapFromBase64(string base64)
        {
            // Blank input gives null without trying to decode.
            if (string.IsNullOrWhiteSpace(base64)) return null;
            var payload = base64;
            try
            {
                // Anything up to the first comma is dropped, so a "data:...;base64," prefix is
                // removed and raw Base64 passes unchanged.
                if (payload.Contains(","))
                    payload = payload.Substring(payload.IndexOf(',') + 1);
                // Any decode failure, Base64 or raster, is caught and returns null.
                var bytes = Convert.FromBase64String(payload.Trim());
                return Cyneza.Common.CynezaResultExtractor.DecodeRasterBytesToBitmap(bytes);
            }
            catch { return null; }
        }

        private void RenderDisplayPreview(Graphics g, CynezaDisplayComponent disp)
        {
            if (_runPreviewBounds.Width <= 0 || _runPreviewBounds.Height <= 0) return;

            var bmp = disp.DisplayImage;
            // A displayed image is cover-cropped into the card; without one, a placeholder asks
            // the user to connect a result.
            if (bmp != null && bmp.Width > 0 && bmp.Height > 0)
            {
                const float innerR = CynezaDrawing.MediaPreviewCornerRadius;
                var dr = _runPreviewBounds;
                using (var chromePath = CynezaDrawing.CreateRoundedPath(dr.X, dr.Y, dr.Width, dr.Height, innerR))
                using (var chromeBrush = new SolidBrush(CynezaDrawing.CardBg))
                    g.FillPath(chromeBrush, chromePath);

                DrawBitmapCoverClippedRounded(g, dr, innerR, bmp);
            }
            else
            {
                DrawPreviewChromeCard(g, _runPreviewBounds);
                float pad = 6f;
                var inner = new RectangleF(
                    _runPreviewBounds.X + pad,
                    _runPreviewBounds.Y + pad,
                    _runPreviewBounds.Width - pad * 2f,
                    _runPreviewBounds.Height - pad * 2f);
                using (var sf = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center,
                })
                    g.DrawString("Connect Result from Run or Solver",
                        CynezaDrawing.DrawerValueFont,
                        CynezaDrawing.DrawerValueBrush, inner, sf);
            }

            // Download & Show-in-Folder buttons (only when an image is displayed)
            if (disp.DisplayImage != null)
            {
                // Download button
                if (_displayDownloadHover && !_displayDownloadBounds.IsEmpty)
                {
                    using (var path = CynezaDrawing.CreateRoundedPath(
                        _displayDownloadBounds.X - 2, _displayDownloadBounds.Y - 2,
                        _displayDownloadBounds.Width + 4, _displayDownloadBounds.Height + 4, 6f))
                    using (var brush = new SolidBrush(Color.FromArgb(48, 255, 255, 255)))
                        g.FillPath(brush, path);
                }

                // Show in Folder button
                if (_displayShowInFolderHover && !_displayShowInFolderBounds.IsEmpty)
                {
                    using (var path = CynezaDrawing.CreateRoundedPath(
                        _displayShowInFolderBounds.X - 2, _displayShowInFolderBounds.Y - 2,
                        _displayShowInFolderBounds.Width + 4, _displayShowInFolderBounds.Height + 4, 6f))
                    using (var brush = new SolidBrush(Color.FromArgb(48, 255, 255, 255)))
                        g.FillPath(brush, path);
                }

                // Show-in-folder icon (small, dim)
                if (!_displayShowInFolderBounds.IsEmpty && !string.IsNullOrEmpty(disp.LastImagePath))
                {
                    var iconR = new RectangleF(
                        _displayShowInFolderBounds.X + (_displayShowInFolderBounds.Width - 12f) * 0.5f,
                        _displayShowInFolderBounds.Y + (_displayShowInFolderBounds.Height - 12f) * 0.5f,
                        12f, 12f);
                    DrawShowInFolderIcon(g, iconR);
                }

                // Download icon (small, dim)
                if (!_displayDownloadBounds.IsEmpty)
                {
                    // Icons are 12 × 12, centred in their 28 px buttons.
                    var iconR = new RectangleF(
                        _displayDownloadBounds.X + (_displayDownloadBounds.Width - 12f) * 0.5f,
                        _displayDownloadBounds.Y + (_displayDownloadBounds.Height - 12f) * 0.5f,
                        12f, 12f);
                    DrawDownloadIcon(g, iconR);
                }
            }
        }

        private void RenderVGraphPreview(Graphics g, CynezaGroupReaderComponent vg)
        {
            // Both guards return quietly if review mode ended between layout and paint.
            if (_vgraphPreviewBounds.IsEmpty) return;

            var diff = vg.PendingDiff;
            if (diff == null) return;

            float innerR = 8f;
            var r = _vgraphPreviewBounds;

            using (var path = CynezaDrawing.CreateRoundedPath(r.X + 1.5f, r.Y + 1.5f, r.Width, r.Height, innerR))
            using (var shadow = new SolidBrush(Color.FromArgb(40, 0, 0, 0)))
                g.FillPath(shadow, path);

            using (var path = CynezaDrawing.CreateRoundedPath(r.X, r.Y, r.Width, r.Height, innerR))
            {
                using (var bg = new SolidBrush(CynezaDrawing.CardBg))
                    g.FillPath(bg, path);
                using (var pen = new Pen(Color.FromArgb(60, 255, 255, 255), 0.5f))
                    g.DrawPath(pen, path);
            }

            float pad = 8f;
            float lineH = 14f;
            float txX = r.X + pad;
            float txY = r.Y + pad;

            // Header: "N changes proposed"
            string header = $"{diff.TotalChanges} change{(diff.TotalChanges != 1 ? "s" : "")} proposed";
            using (var sf = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Near })
            using (var brush = new SolidBrush(Color.FromArgb(230, 255, 255, 255)))
                g.DrawString(header, CynezaDrawing.DrawerValueFont, brush, txX, txY);
            txY += 20f;

            // Detail lines (max 6 visible)
            int maxVisible = 6;
            int shown = 0;

            // Added components
            foreach (var add in diff.AddedComponents)
            {
                if (shown >= maxVisible) break;
                // The kind is added in parentheses only when present.
                string line = "Add: " + add.TypeName + (add.Kind != null ? " (" + add.Kind + ")" : "");
                DrawDiffLine(g, txX, txY, r.Right - pad, lineH, VgBlue, "+", line);
                txY += lineH;
                shown++;
            }

            // Removed components
            foreach (var rem in diff.RemovedComponents)
            {
                if (shown >= maxVisible) break;
                DrawDiffLine(g, txX, txY, r.Right - pad, lineH, VgRed, "−", "Remove: " + rem.ComponentName);
                txY += lineH;
                shown++;
            }

            // Value changes
            foreach (var vc in diff.ValueChanges)
            {
                if (shown >= maxVisible) break;
                string line = $"{vc.ComponentName}: {vc.OldDisplay} → {vc.NewDisplay}";
                DrawDiffLine(g, txX, txY, r.Right - pad, lineH, VgAmber, "●", line);
                txY += lineH;
                shown++;
            }

            foreach (var conn in diff.AddedConnections)
            {
                if (shown >= maxVisible) break;
                string line = $"{conn.FromComponentName}.{conn.FromParam} → {conn.ToComponentName}.{conn.ToParam}";
                DrawDiffLine(g, txX, txY, r.Right - pad, lineH, VgGreen, "+", line);
                txY += lineH;
                shown++;
            }

            foreach (var conn in diff.RemovedConnections)
            {
                if (shown >= maxVisible) break;
                string line = $"{conn.FromComponentName}.{conn.FromParam} → {conn.ToComponentName}.{conn.ToParam}";
                DrawDiffLine(g, txX, txY, r.Right - pad, lineH, VgRed, "−", line);
                txY += lineH;
                shown++;
            }

            // "and N more..." if overflow
            if (diff.TotalChanges > maxVisible)
            {
                // The overflow count is total minus six, matching the extra 14 px row Layout
                // reserved.
                int remaining = diff.TotalChanges - maxVisible;
                using (var brush = new SolidBrush(Color.FromArgb(120, 156, 163, 175)))
                    g.DrawString($"… and {remaining} more", CynezaDrawing.WorkflowItemFont, brush, txX + 12f, txY);
            }

            // Accept / Reject buttons
            DrawVGraphButton(g, _vgraphAcceptBounds, "✓ Accept", VgGreen);
            DrawVGraphButton(g, _vgraphRejectBounds, "✗ Reject", Color.FromArgb(120, 156, 163, 175));
        }

        private static void DrawDiffLine(Graphics g, float x, float y, float rightEdge, float lineH,
            Color bulletColor, string bullet, string text)
        {
            // A coloured bullet, then the text 12 px to its right on one line, trimmed with an
            // ellipsis at the card's inner right edge.
            using (var bBrush = new SolidBrush(bulletColor))
                g.DrawString(bullet, CynezaDrawing.WorkflowItemFont, bBrush, x, y + 1f);
            float txX = x + 12f;
            var rect = new RectangleF(txX, y, rightEdge - txX, lineH);
            using (var sf = new StringFormat
            {
                Alignment = StringAlignment.Near,
                LineAlignment = StringAlignment.Near,
                Trimming = StringTrimming.EllipsisCharacter,
                FormatFlags = StringFormatFlags.NoWrap
            })
            using (var brush = new SolidBrush(Color.FromArgb(190, 200, 205, 215)))
                g.DrawString(text, CynezaDrawing.WorkflowItemFont, brush, rect, sf);
        }

        private static void DrawVGraphButton(Graphics g, RectangleF r, string text, Color accentColor)
        {
            if (r.IsEmpty) return;
            // Pill button: accent fill at alpha 40, outline at alpha 120, label in the full accent
            // colour. Empty rectangles are skipped.
            var radius = r.Height * 0.5f;
            using (var path = CynezaDrawing.CreateRoundedPath(r.X, r.Y, r.Width, r.Height, radius))
            {
                using (var bg = new SolidBrush(Color.FromArgb(40, accentColor.R, accentColor.G, accentColor.B)))
                    g.FillPath(bg, path);
                using (var pen = new Pen(Color.FromArgb(120, accentColor.R, accentColor.G, accentColor.B), 0.8f))
                    g.DrawPath(pen, path);
            }
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (var brush = new SolidBrush(accentColor))
                g.DrawString(text, CynezaDrawing.DrawerLabelFont, brush, r, sf);
        }

        private void RenderVGraphOverlays(Graphics g, CynezaGroupReaderComponent vg)
        {
            var diff = vg.PendingDiff;
            if (diff == null) return;
            var doc = Owner.OnPingDocument();
            if (doc == null) return;

            // Component id → (colour, badge), compared without case. Removals are entered first,
            // value changes overwrite any entry for the same id, and wire changes only fill ids
            // still unset, so a component both changed and rewired shows its value change.
            var overlayMap = new Dictionary<string, (Color accent, string badge)>(StringComparer.OrdinalIgnoreCase);

            foreach (var rem in diff.RemovedComponents)
                overlayMap[rem.ComponentId] = (VgRed, "REMOVE");
            foreach (var vc in diff.ValueChanges)
                overlayMap[vc.ComponentId] = (VgAmber, vc.OldDisplay + " → " + vc.NewDisplay);
            foreach (var conn in diff.AddedConnections)
            {
                if (!overlayMap.ContainsKey(conn.ToComponentId))
                    overlayMap[conn.ToComponentId] = (VgGreen, "+wire ← " + conn.FromParam);
                if (!overlayMap.ContainsKey(conn.FromComponentId))
                    overlayMap[conn.FromComponentId] = (VgGreen, "+wire → " + conn.ToParam);
            }
            foreach (var conn in diff.RemovedConnections)
            {
                if (!overlayMap.ContainsKey(conn.ToComponentId))
                    overlayMap[conn.ToComponentId] = (VgRed, "−wire ← " + conn.FromParam);
                if (!overlayMap.ContainsKey(conn.FromComponentId))
                    overlayMap[conn.FromComponentId] = (VgRed, "−wire → " + conn.ToParam);
            }

            foreach (var kvp in overlayMap)
            {
                // Ids that are not GUIDs, or whose object is no longer in the document, are
                // skipped.
                if (!Guid.TryParse(kvp.Key, out Guid cid)) continue;
                var obj = doc.FindObject(cid, true);
                if (obj?.Attributes == null) continue;
                DrawComponentOverlay(g, obj.Attributes.Bounds, kvp.Value.accent, kvp.Value.badge);
            }
        }

        private static void DrawComponentOverlay(Graphics g, RectangleF bounds, Color accent, string badge)
        {
            // The highlight is 5 px larger than the component on every side, a faint fill with a
            // 1.8 px outline.
            var outer = RectangleF.Inflate(bounds, 5, 5);
            float r = 6f;

            using (var path = CynezaDrawing.CreateRoundedPath(outer.X, outer.Y, outer.Width, outer.Height, r))
            {
                using (var fill = new SolidBrush(Color.FromArgb(25, accent.R, accent.G, accent.B)))
                    g.FillPath(fill, path);
                using (var pen = new Pen(Color.FromArgb(180, accent.R, accent.G, accent.B), 1.8f))
                    g.DrawPath(pen, path);
            }

            if (string.IsNullOrEmpty(badge)) return;

            // Badge above the component
            var badgeFont = CynezaDrawing.WorkflowItemFont;
            // Badge size is the measured text plus 8 × 4 px; it is centred over the highlight with
            // a 3 px gap above it.
            var tsz = g.MeasureString(badge, badgeFont);
            float bw = tsz.Width + 8f;
            float bh = tsz.Height + 4f;
            float bx = outer.X + (outer.Width - bw) * 0.5f;
            float by = outer.Y - bh - 3f;

            using (var bpath = CynezaDrawing.CreateRoundedPath(bx, by, bw, bh, bh * 0.5f))
            {
                using (var bg = new SolidBrush(Color.FromArgb(220, 30, 30, 35)))
                    g.FillPath(bg, bpath);
                using (var bpen = new Pen(Color.FromArgb(160, accent.R, accent.G, accent.B), 0.8f))
                    g.DrawPath(bpen, bpath);
            }

            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (var brush = new SolidBrush(Color.FromArgb(230, accent.R, accent.G, accent.B)))
                g.DrawString(badge, badgeFont, brush, new RectangleF(bx, by, bw, bh), sf);
        }

        /// <summary>Refresh icon: stroke arcs + arrow arms (display px).</summary>
        private static void DrawRefreshCwIcon(Graphics g, RectangleF r, Color strokeColor)
        {
            // Icons are drawn on a 24-unit design grid, scaled to fit the rectangle and centred.
            // The stroke is 1.2 units but at least 0.8 px: the 9.3 px reload icon scales by 0.39,
            // so its stroke is raised to 0.8.
            float scale = Math.Min(r.Width, r.Height) / 24f;
            float ox = r.X + (r.Width - 24f * scale) * 0.5f;
            float oy = r.Y + (r.Height - 24f * scale) * 0.5f;
            float tx(float x) => ox + x * scale;
            float ty(float y) => oy + y * scale;

            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var pen = new Pen(strokeColor, Math.Max(0.8f, 1.2f * scale)))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                // Two quarter arcs of one 18-unit circle (top-left and bottom-right), each
                // followed by the line segments of its arrow.
                g.DrawArc(pen, tx(3f), ty(3f), 18f * scale, 18f * scale, 180f, 90f);
                g.DrawLine(pen, tx(12f), ty(3f), tx(18.74f), ty(5.74f));
                g.DrawLine(pen, tx(18.74f), ty(5.74f), tx(21f), ty(8f));
                g.DrawLine(pen, tx(21f), ty(3f), tx(21f), ty(8f));
                g.DrawLine(pen, tx(21f), ty(8f), tx(16f), ty(8f));
                g.DrawArc(pen, tx(3f), ty(3f), 18f * scale, 18f * scale, 0f, 90f);
                g.DrawLine(pen, tx(12f), ty(21f), tx(5.26f), ty(18.26f));
                g.DrawLine(pen, tx(5.26f), ty(18.26f), tx(3f), ty(16f));
                g.DrawLine(pen, tx(8f), ty(16f), tx(3f), ty(16f));
                g.DrawLine(pen, tx(3f), ty(16f), tx(3f), ty(21f));
            }
        }

        /// <summary>Folder icon outline (for "Show in Folder").</summary>
        private static void DrawShowInFolderIcon(Graphics g, RectangleF r)
        {
            float scale = Math.Min(r.Width, r.Height) / 24f;
            float ox = r.X + (r.Width - 24f * scale) * 0.5f;
            float oy = r.Y + (r.Height - 24f * scale) * 0.5f;
            float tx(float x) => ox + x * scale;
            float ty(float y) => oy + y * scale;

            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var pen = new Pen(Color.FromArgb(220, 156, 163, 175), Math.Max(0.8f, 1.2f * scale)))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                // Folder body
                g.DrawLine(pen, tx(22f), ty(10f), tx(2f), ty(10f));
                g.DrawLine(pen, tx(2f), ty(10f), tx(2f), ty(20f));
                g.DrawLine(pen, tx(2f), ty(20f), tx(22f), ty(20f));
                g.DrawLine(pen, tx(22f), ty(20f), tx(22f), ty(10f));
                // Folder tab
                g.DrawLine(pen, tx(2f), ty(10f), tx(2f), ty(6f));
                g.DrawLine(pen, tx(2f), ty(6f), tx(10f), ty(6f));
                g.DrawLine(pen, tx(10f), ty(6f), tx(10f), ty(10f));
            }
        }

        /// <summary>Download icon — a down-pointing arrow with an underline tray.</summary>
        private static void DrawDownloadIcon(Graphics g, RectangleF r)
        {
            float scale = Math.Min(r.Width, r.Height) / 24f;
            float ox = r.X + (r.Width - 24f * scale) * 0.5f;
            float oy = r.Y + (r.Height - 24f * scale) * 0.5f;
            float tx(float x) => ox + x * scale;
            float ty(float y) => oy + y * scale;

            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var pen = new Pen(Color.FromArgb(220, 156, 163, 175), Math.Max(0.8f, 1.2f * scale)))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                // Down arrow
                float stemX = 12f;
                float stemBot = 14f;
                float trayTop = 16f;
                // Shaft at x 12 from y 3 to 14, with head lines from (7, 10) and (17, 10). The
                // tray sides run down from y 16, with 2-unit rounded corners into a base at y 21.
                g.DrawLine(pen, tx(stemX), ty(3f), tx(stemX), ty(stemBot));   // shaft
                g.DrawLine(pen, tx(7f), ty(10f), tx(stemX), ty(stemBot));     // left head
                g.DrawLine(pen, tx(stemX), ty(stemBot), tx(17f), ty(10f));    // right head
                // Underline tray
                g.DrawLine(pen, tx(21f), ty(trayTop), tx(21f), ty(19f));      // right
                g.DrawArc(pen, tx(19f), ty(19f), 4f * scale, 4f * scale, 270, -90);
                g.DrawLine(pen, tx(19f), ty(21f), tx(5f), ty(21f));           // bottom
                g.DrawArc(pen, tx(1f), ty(19f), 4f * scale, 4f * scale, 0, -90);
                g.DrawLine(pen, tx(3f), ty(19f), tx(3f), ty(trayTop));        // left
            }
        }

        private void RenderDrawerBg(Graphics g)
        {
            // Drawer background with the same shadow, fill and sheen as the card, using the same
            // corner radius.
            float r = Padding;
            using (var path = CynezaDrawing.CreateRoundedPath(
                _drawerBounds.X + CynezaDrawing.ShadowOffset, _drawerBounds.Y + CynezaDrawing.ShadowOffset,
                _drawerBounds.Width, _drawerBounds.Height, r))
            using (var shadow = new SolidBrush(CynezaDrawing.ShadowColor))
                g.FillPath(shadow, path);

            using (var path = CynezaDrawing.CreateRoundedPath(
                _drawerBounds.X, _drawerBounds.Y, _drawerBounds.Width, _drawerBounds.Height, r))
            {
                using (var bg = new SolidBrush(CynezaDrawing.CardBg))
                    g.FillPath(bg, path);
                using (var gradBg = new LinearGradientBrush(
                    new PointF(_drawerBounds.X, _drawerBounds.Y),
                    new PointF(_drawerBounds.Right, _drawerBounds.Bottom),
                    Color.FromArgb(12, 255, 255, 255), Color.FromArgb(4, 255, 255, 255)))
                    g.FillPath(gradBg, path);
            }
        }

        private void RenderLoginDrawer(Graphics g)
        {
            RenderDrawerBg(g);

            // While signing in, the loading animation replaces the two fields, and the button
            // turns disabled-coloured and reads "Signing in…".
            bool isLoading = Comp?.IsBusy ?? false;

            if (isLoading)
            {
                // Uses the drawer-positioned overload; with no label it shows its default caption.
                DrawLoadingAgent(g, null);
            }
            else
            {
                DrawField(g, _fieldEmail, "Email", _valEmail, mask: false, editing: _editIdx == 0);
                DrawField(g, _fieldPassword, "Password", _valPassword, mask: true, editing: _editIdx == 1);
            }

            var btnBrush = isLoading ? CynezaDrawing.ButtonBgDisabled : CynezaDrawing.ButtonBg;
            using (var path = CynezaDrawing.CreateRoundedPath(
                _loginButtonBounds.X, _loginButtonBounds.Y,
                _loginButtonBounds.Width, _loginButtonBounds.Height, 6f))
            using (var bBg = new SolidBrush(btnBrush))
                g.FillPath(bBg, path);
            string btnText = isLoading ? "Signing in…" : "Login";
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(btnText, CynezaDrawing.ButtonFont, CynezaDrawing.ButtonTextBrush, _loginButtonBounds, sf);

            // The error row sits 4 px below the login button, within the extra height
            // CalcDrawerHeight added when an error exists.
            if (!string.IsNullOrEmpty(Comp?.AuthError))
            {
                float errW = _drawerBounds.Width - 12f;
                float errY = _loginButtonBounds.Bottom + 4f;
                var r = new RectangleF(_drawerBounds.X + 6f, errY, errW, ErrorRowH);
                using (var sf = new StringFormat
                {
                    Alignment = StringAlignment.Near,
                    LineAlignment = StringAlignment.Center,
                    Trimming = StringTrimming.EllipsisCharacter,
                })
                    g.DrawString(Comp.AuthError, CynezaDrawing.DrawerLabelFont, CynezaDrawing.ErrorTextBrush, r, sf);
            }
        }

        private void RenderLoggedInDrawer(Graphics g)
        {
            RenderDrawerBg(g);

            // Top row: email (left) + refresh + logout (right)
            float x = _drawerBounds.X + 6f;
            float y = _drawerBounds.Y + 6f;
            float w = _drawerBounds.Width - 12f;

            string accountText = "✓ " + (Comp?.LoggedInEmail ?? "Signed in");
            // The email text is trimmed with an ellipsis before the reload and logout buttons on
            // the right.
            float iconRowW = _reloadListBounds.Width + 4f + _logoutBounds.Width;
            var accountRect = new RectangleF(x, y, w - iconRowW, 14f);
            using (var sf = new StringFormat
            {
                Alignment = StringAlignment.Near,
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter,
            })
                g.DrawString(accountText, CynezaDrawing.StatusFont, CynezaDrawing.StatusBrush, accountRect, sf);

            // The reload icon is hidden while busy, and clicks on it are ignored then, so there is
            // one fetch at a time.
            if (Comp != null && !Comp.IsBusy && !_reloadListBounds.IsEmpty)
            {
                // The icon is two-thirds of the button's shorter side, 14 / 1.5 ≈ 9.3 px.
                float iconSz = Math.Min(_reloadListBounds.Width, _reloadListBounds.Height) / 1.5f;
                var iconRect = new RectangleF(
                    _reloadListBounds.X + (_reloadListBounds.Width - iconSz) * 0.5f,
                    _reloadListBounds.Y + (_reloadListBounds.Height - iconSz) * 0.5f,
                    iconSz, iconSz);
                DrawRefreshCwIcon(g, iconRect, Color.FromArgb(220, 156, 163, 175));
            }

            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString("Logout", CynezaDrawing.DrawerLabelFont, CynezaDrawing.LogoutBrush, _logoutBounds, sf);

            // The summary line is skipped while busy; the card's loading overlay stands in for it.
            if (Comp == null) return;
            if (Comp.IsBusy) return;

            int nWf = Comp.WorkflowNames.Count;
            // Zero workflows shows a hint; one and more show "1 workflow" or "n workflows".
            string summary = nWf == 0
                ? "Connected · 0 workflows (refresh or deploy on Cyneza)"
                : $"Connected · {nWf} workflow{(nWf == 1 ? "" : "s")} — use Cyneza Select Workflow to pick one";
            if (!_accountSummaryBounds.IsEmpty)
            {
                using (var sf = new StringFormat
                {
                    Alignment = StringAlignment.Near,
                    LineAlignment = StringAlignment.Center,
                    Trimming = StringTrimming.EllipsisCharacter,
                })
                    g.DrawString(summary, CynezaDrawing.WorkflowItemFont, CynezaDrawing.DrawerValueBrush, _accountSummaryBounds, sf);
            }
        }

        private void RenderSolverDrawer(Graphics g)
        {
            RenderDrawerBg(g);

            // Neither solver field is masked; editor ids 10 and 11 mark the active one.
            DrawField(g, _solverFieldSteps, "Steps", _valSteps, false, _editIdx == 10);
            DrawField(g, _solverFieldMaxTime, "Max sec", _valMaxTime, false, _editIdx == 11);
        }

        // Loading state inside the drawer: dashed triangle outline with a moving dash offset.
        private void DrawLoadingAgent(Graphics g, string label = null)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float cx    = _drawerBounds.X + _drawerBounds.Width * 0.5f;
            // The animation box centre sits 28 px below the drawer's top padding, so it fills the
            // field area that it replaces.
            float cy    = _drawerBounds.Y + DrawerPad + 28f; // center of fixed loading visual box
            float half  = 32f * 0.5f;
            // A downward triangle 24 px wide and 20 px tall: top edge from cx − 12 to cx + 12 at
            // top + 8, apex at top + 28.
            float top   = cy - half, left = cx - half;

            using (var path = new GraphicsPath())
            {
                path.AddLine(cx, top + 28f, left + 4f, top + 8f);

                path.AddLine(left + 4f, top + 8f, left + 28f, top + 8f);

                path.AddLine(left + 28f, top + 8f, cx, top + 28f);
                path.CloseFigure();

                // DashOffset cycles 0→modulus smoothly (saw-tooth = no repeat jump)
                float modulus = 40f;
                // The dash pattern repeats every 12 + 28 = 40 units, the modulus, so moving the
                // offset 0 → 40 over each 1.9 s wraps with no visible jump; 950 ms in, the offset
                // is 20.
                int   elapsed  = Environment.TickCount % 1900;
                float dashOff  = elapsed / 1900f * modulus;

                using (var aura = new Pen(CynezaDrawing.LoadingAgentColor, 1.5f))
                {
                    aura.DashStyle   = System.Drawing.Drawing2D.DashStyle.Custom;
                    aura.DashPattern = new float[] { 12f, 28f };
                    aura.DashOffset  = dashOff;
                    g.DrawPath(aura, path);
                }
            }

            // Label below the icon
            var labelRect = new RectangleF(_drawerBounds.X, cy + half - 2f, _drawerBounds.Width, 14f);
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near })
                g.DrawString(string.IsNullOrEmpty(label) ? "cyneza" : label,
                    CynezaDrawing.DrawerLabelFont, CynezaDrawing.DrawerLabelBrush, labelRect, sf);
        }

        /// <summary>Loading animation centred in the given canvas area.</summary>
        private void DrawLoadingAgent(Graphics g, RectangleF area, string label = null)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float cx    = area.X + area.Width * 0.5f;
            // Same triangle and dash loop, centred 10 px above the middle of the given area so the
            // label fits below it.
            float cy    = area.Y + area.Height * 0.5f - 10f;
            float half  = 32f * 0.5f;
            float top   = cy - half, left = cx - half;

            using (var path = new GraphicsPath())
            {
                path.AddLine(cx, top + 28f, left + 4f, top + 8f);
                path.AddLine(left + 4f, top + 8f, left + 28f, top + 8f);
                path.AddLine(left + 28f, top + 8f, cx, top + 28f);
                path.CloseFigure();

                float modulus = 40f;
                int   elapsed  = Environment.TickCount % 1900;
                float dashOff  = elapsed / 1900f * modulus;

                using (var aura = new Pen(CynezaDrawing.LoadingAgentColor, 1.5f))
                {
                    aura.DashStyle   = System.Drawing.Drawing2D.DashStyle.Custom;
                    aura.DashPattern = new float[] { 12f, 28f };
                    aura.DashOffset  = dashOff;
                    g.DrawPath(aura, path);
                }
            }

            var labelRect = new RectangleF(area.X, cy + half - 2f, area.Width, 14f);
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near })
                g.DrawString(string.IsNullOrEmpty(label) ? "cyneza" : label,
                    CynezaDrawing.DrawerLabelFont, CynezaDrawing.DrawerLabelBrush, labelRect, sf);
        }

        private void DrawField(Graphics g, RectangleF bounds, string label, string value, bool mask, bool editing)
        {
            // Field background
            using (var path = CynezaDrawing.CreateRoundedPath(bounds.X, bounds.Y, bounds.Width, bounds.Height, CynezaDrawing.DrawerFieldRadius))
            using (var bg = new SolidBrush(CynezaDrawing.DrawerFieldBg))
                g.FillPath(bg, path);

            // Label on the left inside the field
            var labelRect = new RectangleF(
                bounds.X + FieldInnerPad, bounds.Y, 46f, bounds.Height);
            using (var sf = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center })
                g.DrawString(label, CynezaDrawing.DrawerLabelFont, CynezaDrawing.DrawerLabelBrush, labelRect, sf);

            // Value
            var contentRect = new RectangleF(
                bounds.X + FieldLabelW,
                bounds.Y,
                bounds.Width - FieldLabelW - FieldInnerPad,
                bounds.Height);

            string current = editing ? _editText : value;
            string shown;
            // Display rules: a masked field not being edited shows at most 24 bullets; an empty
            // plain field shows "…", an empty masked one nothing; while editing, a masked field
            // shows one bullet per character.
            if (!editing && mask && !string.IsNullOrEmpty(current))
                shown = new string('•', System.Math.Min(current.Length, 24));
            else
                shown = string.IsNullOrEmpty(current) ? (mask ? "" : "…") : current;

            if (editing && mask)
                shown = new string('•', current.Length);

            using (var sf = new StringFormat
            {
                Alignment = StringAlignment.Near,
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter,
            })
                g.DrawString(shown, CynezaDrawing.DrawerValueFont, CynezaDrawing.DrawerValueBrush,
                    contentRect, sf);

            // Caret
            if (editing && _cursorVisible)
            {
                // Caret x is the width of the text before the caret, measured with the typographic
                // format and trailing spaces included, so a caret after "ab " lands past the
                // space. Masked fields measure bullets to match what is shown.
                string beforeCaret = mask ? new string('•', _cursorPos) : _editText.Substring(0, _cursorPos);
                float caretX;
                using (var sf = new StringFormat(StringFormat.GenericTypographic))
                {
                    sf.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                    var sz = g.MeasureString(beforeCaret, CynezaDrawing.DrawerValueFont,
                        PointF.Empty, sf);
                    caretX = contentRect.X + sz.Width;
                }
                // The caret runs 4 px inside the field's top and bottom.
                float caretTop = bounds.Y + 4f;
                float caretBot = bounds.Bottom - 4f;
                using (var caretPen = new Pen(Color.FromArgb(220, 220, 220), 0.8f))
                    g.DrawLine(caretPen, caretX, caretTop, caretX, caretBot);
            }
        }

        private void DrawMessageBalloon(Graphics g)
        {
            // The cast holds because the constructor takes a GH_Component.
            var comp = (GH_Component)Owner;
            string msg = null;
            Color accent = Color.Empty;

            // Errors win over warnings, and the newest message of that level is shown. Remarks and
            // a clean state draw nothing.
            if (comp.RuntimeMessageLevel == GH_RuntimeMessageLevel.Error)
            {
                msg = PickMessage(comp, GH_RuntimeMessageLevel.Error);
                accent = CynezaDrawing.ErrorAccent;
            }
            else if (comp.RuntimeMessageLevel == GH_RuntimeMessageLevel.Warning)
            {
                msg = PickMessage(comp, GH_RuntimeMessageLevel.Warning);
                accent = CynezaDrawing.WarningAccent;
            }

            if (string.IsNullOrEmpty(msg)) return;

            float tipWidth = 3f;
            float inset = 6f;
            float minHeight = ButtonH;
            float gap = 3f;

            float balloonW = _mainBlockWidth;
            float bx = Pivot.X;

            // Measure text height first, then place the balloon above the block
            SizeF textSizeMeasured;
            using (var fmt = new StringFormat
            {
                FormatFlags = StringFormatFlags.NoClip,
                Trimming = StringTrimming.EllipsisWord
            })
                textSizeMeasured = g.MeasureString(msg, CynezaDrawing.ParamFont, (int)(balloonW - tipWidth - inset * 4), fmt);
            float balloonH = Math.Max(textSizeMeasured.Height + inset * 2f, minHeight);
            float by = Bounds.Top - gap - balloonH;

            using (var bgPath = CynezaDrawing.CreateRoundedPath(bx, by, balloonW, balloonH, inset))
            using (var bg = new SolidBrush(Color.FromArgb(150, 50, 50, 50)))
                g.FillPath(bg, bgPath);

            using (var tipPath = CynezaDrawing.CreateRoundedPath(bx, by, tipWidth, balloonH, inset))
            {
                // Clipping the stripe's rounded path to its left strip leaves a 3 px accent bar
                // along the balloon's left edge.
                g.SetClip(new RectangleF(bx, by, tipWidth + inset, balloonH));
                using (var tip = new SolidBrush(accent))
                    g.FillPath(tip, tipPath);
                g.ResetClip();
            }

            var textRect = new RectangleF(
                bx + tipWidth + inset,
                by + inset,
                balloonW - tipWidth - inset * 2,
                balloonH - inset * 2);
            using (var sf = new StringFormat
            {
                Alignment = StringAlignment.Near,
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisWord,
            })
            using (var textBrush = new SolidBrush(Color.FromArgb(220, 220, 220, 220)))
                g.DrawString(msg, CynezaDrawing.ParamFont, textBrush, textRect, sf);
        }

        private double GetDisplayProcessorTimeMs()
        {
            // Account and run owners report their own display time; others fall back to
            // Grasshopper's processor time.
            if (Owner is CynezaAccountComponent acc) return acc.DisplayProcessorTime.TotalMilliseconds;
            if (Owner is CynezaRunComponent run) return run.DisplayProcessorTime.TotalMilliseconds;
            return Owner.ProcessorTime.TotalMilliseconds;
        }

        private static string PickMessage(GH_Component comp, GH_RuntimeMessageLevel level)
        {
            var list = comp.RuntimeMessages(level);
            // Returns the last message of the level, or null when the list is missing or empty.
            if (list == null || list.Count == 0) return null;
            return list[list.Count - 1];
        }

        // --- shared drawing helpers ---

        private static void DrawHandle(Graphics g, float x, float y)
        {
            // 13 × 8 grip pill with a faint sheen, drawn at the positions RenderBlock computes
            // from each param's pivot.
            using (var path = CynezaDrawing.CreateRoundedPath(x, y, HandleW, 8f, HandleR))
            {
                using (var bg = new SolidBrush(CynezaDrawing.HandleBg))
                    g.FillPath(bg, path);
                using (var grad = new LinearGradientBrush(
                    new PointF(x, y), new PointF(x + HandleW, y + 8f),
                    Color.FromArgb(25, 255, 255, 255), Color.FromArgb(13, 255, 255, 255)))
                    g.FillPath(grad, path);
            }
        }

        private static void DrawParamsBar(Graphics g, RectangleF bar)
        {
            // A solid brand-colour pill with a centred "Parameters" label on one line.
            using (var path = CynezaDrawing.CreateRoundedPath(bar.X, bar.Y, bar.Width, bar.Height, 4f))
            {
                using (var cap = new SolidBrush(CynezaDrawing.BrandPrimary))
                    g.FillPath(cap, path);
                using (var bdr = new Pen(CynezaDrawing.BrandPrimary, 0.8f))
                    g.DrawPath(bdr, path);
            }
            using (var sf = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center,
                FormatFlags = StringFormatFlags.NoWrap,
            })
            using (var tb = new SolidBrush(Color.FromArgb(255, 235, 235, 240)))
                g.DrawString("Parameters", CynezaDrawing.ParamFont, tb, bar, sf);
        }

        private void ShowParamsContextMenu(GH_Canvas canvas, System.Drawing.Point pt, CynezaSolverComponent solver)
        {
            var doc = Owner.OnPingDocument();
            if (doc == null) return;

            // Count NumberSliders in the document
            int sliderCount = 0;
            int selectedCount = 0;
            // Counts sliders and selected sliders first, to enable or disable the two connect
            // items.
            foreach (var obj in doc.Objects)
            {
                if (obj is Grasshopper.Kernel.Special.GH_NumberSlider)
                {
                    sliderCount++;
                    if (obj.Attributes.Selected) selectedCount++;
                }
            }

            var menu = new ToolStripDropDownMenu { ShowImageMargin = true, ShowItemToolTips = true };

            // "Connect all" option
            var connectAll = GH_DocumentObject.Menu_AppendItem(menu, "Connect all sliders", (s, ev) =>
            {
                // Both connect actions record an undo event and replace the bound set, clearing it
                // before adding. The layout is then expired and the canvas invalidated so the
                // links redraw.
                Owner.RecordUndoEvent("Solver connections");
                solver.ClearBoundSliders();
                foreach (var obj in doc.Objects)
                {
                    if (obj is Grasshopper.Kernel.Special.GH_NumberSlider)
                        solver.AddBoundSlider(obj.InstanceGuid);
                }
                ExpireLayout();
                Grasshopper.Instances.InvalidateCanvas();
            }, enabled: sliderCount > 0);
            connectAll.ToolTipText = "Connect every Number Slider in this document to the solver";

            // "Connect selected" option
            var connectSel = GH_DocumentObject.Menu_AppendItem(menu, "Connect selected sliders", (s, ev) =>
            {
                Owner.RecordUndoEvent("Solver connections");
                solver.ClearBoundSliders();
                foreach (var obj in doc.Objects)
                {
                    if (obj is Grasshopper.Kernel.Special.GH_NumberSlider && obj.Attributes.Selected)
                        solver.AddBoundSlider(obj.InstanceGuid);
                }
                ExpireLayout();
                Grasshopper.Instances.InvalidateCanvas();
            }, enabled: selectedCount > 0);
            connectSel.ToolTipText = "Connect the selected Number Sliders to the solver";

            GH_DocumentObject.Menu_AppendSeparator(menu);

            // "Disconnect slider" — section title + nested list of bound sliders (one click removes one)
            var disconnectSlider = GH_DocumentObject.Menu_AppendItem(menu, "Disconnect slider");
            // The disconnect submenu has "Disconnect all" plus one item per bound slider still in
            // the document. Sliders are named by their implied nickname, other objects by
            // NickName.
            var disconnectSub = disconnectSlider.DropDown;
            var disconnectAll = GH_DocumentObject.Menu_AppendItem(disconnectSub, "Disconnect all", (s, ev) =>
            {
                Owner.RecordUndoEvent("Solver connections");
                solver.ClearBoundSliders();
                ExpireLayout();
                Grasshopper.Instances.InvalidateCanvas();
            });
            disconnectAll.Enabled = solver.BoundSliderGuids.Count > 0;

            foreach (Guid guid in solver.BoundSliderGuids)
            {
                var obj = doc.FindObject(guid, true);
                if (obj == null) continue;
                string label = obj is Grasshopper.Kernel.Special.GH_NumberSlider ns
                    ? ns.ImpliedNickName
                    : obj.NickName;

                var item = GH_DocumentObject.Menu_AppendItem(disconnectSub, label, (s, ev) =>
                {
                    Owner.RecordUndoEvent("Solver connections");
                    // Each item's handler captures its own guid from the loop, so one click
                    // removes exactly that slider.
                    solver.RemoveBoundSlider(guid);
                    ExpireLayout();
                    Grasshopper.Instances.InvalidateCanvas();
                });
                item.Tag = guid;
            }

            // The menu opens at the double-click point, in the canvas control's coordinates.
            menu.Show(canvas, pt);
        }

        private static void ShowSolverInputSchema()
        {
            // Shows a fixed modal help text on the fields the solver sends and how to set up the
            // workflow's input block.
            MessageBox.Show(
@"The Cyneza Solver sends a JSON body with these fields to your workflow's Input block.
Create matching input fields in your workflow's Starter / Input block.

─────────────────────────────────────────
Field             Type       Description
─────────────────────────────────────────
request           string     Natural-language prompt from the user
                              (e.g. ""make it taller"", ""minimize cost"")

parameters        json       Array of slider objects:
                              [{ name, value, min, max, decimals }]

metrics           json       Optional numeric metrics from Grasshopper
                              (area, cost, load, etc.)

step              number     Current iteration step (1-based)

total_steps       number     Total planned steps

history           json       Previous iteration records:
                              [{ step, input, output, metrics }]

viewport          image      Rhino viewport screenshot
                              (uploaded URL — use <Input.viewport>
                               in the Agent's images field)

files             (auto)     Array of attached file objects
                              [{ name, url, type, size }]
─────────────────────────────────────────

Workflow setup:
1. Set the Input block trigger to ""api""
2. Add input fields for: request (string), parameters (json),
   metrics (json), step (number), total_steps (number),
   history (json), viewport (image)
3. In the Agent block, set images to:  <Input.viewport>
4. Reference fields in prompts with:   <Input.request>  etc.
",
                "Cyneza Solver — Workflow Input Schema",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Wraps the attributes of panels that are wired to or from a Cyneza component, so they
        /// use the Cyneza look. Panels are matched by type name. Direct sources and the sources'
        /// parents are checked first. A reverse scan then finds Cyneza inputs that read from this
        /// panel.
        /// </summary>
        private void ReplaceConnectedPanelAttributes(GH_Canvas canvas)
        {
            // Skips the scan unless a layout has run since the last complete scan.
            if (!_replacePending) return;
            try
            {
                var doc = Owner.OnPingDocument();
                if (doc == null) return;

                foreach (var obj in doc.Objects)
                {
                    if (obj == null || obj.Attributes == null) continue;
                    if (obj.Attributes is CynezaPanelReplaceAttributes) continue;
                    // Panels are recognised by type name. Objects already wrapped, objects that
                    // are not params, and GUIDs already recorded are skipped.
                    if (!(obj.GetType().FullName ?? "").Contains("GH_Panel")) continue;

                    var param = obj as IGH_Param;
                    if (param == null) continue;
                    // The set is static, so a panel recorded by any instance is skipped by every
                    // later scan in the process.
                    if (ReplacedPanelIds.Contains(obj.InstanceGuid)) continue;

                    // Is this panel connected (directly or indirectly) to Cyneza?
                    // Direct: panel's own sources contain a Cyneza component
                    bool connectedViaData = false;
                    foreach (var src in param.Sources)
                    {
                        // For each source, both its top-level owner and its parent are tested
                        // against the five component types.
                        IGH_DocumentObject topLevelOwner = src.Attributes?.GetTopLevel?.DocObject;
                        if (topLevelOwner is CynezaAccountComponent || topLevelOwner is CynezaRunComponent
                            || topLevelOwner is CynezaSolverComponent
                            || topLevelOwner is CynezaSelectWorkflowComponent
                            || topLevelOwner is CynezaInputComponent)
                        {
                            connectedViaData = true;
                            break;
                        }
                        var parent = src.Attributes?.Parent?.DocObject;
                        if (parent is CynezaAccountComponent || parent is CynezaRunComponent
                            || parent is CynezaSolverComponent
                            || parent is CynezaSelectWorkflowComponent
                            || parent is CynezaInputComponent)
                        {
                            connectedViaData = true;
                            break;
                        }
                    }
                    // Reverse scan: a Cyneza component has this panel in its input sources
                    if (!connectedViaData)
                    {
                        // Reverse check: walks every matching component's inputs to see whether
                        // this panel feeds any of them.
                        foreach (IGH_DocumentObject other in doc.Objects)
                        {
                            var component = other as GH_Component;
                            if (component == null) continue;
                            if (!(component is CynezaAccountComponent || component is CynezaRunComponent
                                || component is CynezaSolverComponent
                                || component is CynezaSelectWorkflowComponent
                                || component is CynezaInputComponent))
                                continue;

                            foreach (var inp in component.Params.Input)
                            {
                                foreach (var src in inp.Sources)
                                {
                                    if (src == param)
                                    {
                                        connectedViaData = true;
                                        break;
                                    }
                                }
                                if (connectedViaData) break;
                            }
                            if (connectedViaData) break;
                        }
                    }
                    if (!connectedViaData) continue;

                    // Wrap the panel's attributes with the Cyneza renderer.
                    var old = obj.Attributes;
                    // The wrapper gets the old attributes with their pivot and bounds, then
                    // recomputes its own layout.
                    var wrapper = new CynezaPanelReplaceAttributes(obj, old) { Pivot = old.Pivot, Bounds = old.Bounds };
                    obj.Attributes = wrapper;
                    wrapper.ExpireLayout();
                    ReplacedPanelIds.Add(obj.InstanceGuid);
                }
                // Cleared only after every object is checked; an exception leaves it set, so the
                // next Overlay pass tries again.
                _replacePending = false;
            }
            catch { /* attributes may not be ready yet */ }
        }

        private struct PreviewSlot
        {
            /// <summary>
            /// Index points into the run component's list for that kind (bitmaps, video URLs or
            /// model URLs); OpenUrl is set only for video and model cards.
            /// </summary>
            public PreviewSlotKind Kind;
            public RectangleF Bounds;
            public int Index;
            public string OpenUrl;
        }

        private enum PreviewSlotKind
        {
            Image = 0,
            Video = 1,
            Model3d = 2,
        }
    }
}
