/*
 * Draws a Grasshopper component as a fixed-width dark card with a prompt field, a Send button, a
 * history button and an output grip, and lets the user edit the prompt in place through a WinForms
 * panel laid over the canvas. Layout measures the message to size the field and the card, then
 * stores the hit rectangles that the mouse handlers and the render methods both read. Clicking the
 * field opens an editor whose every keystroke is written straight into the component's
 * CurrentMessage and re-runs layout, so the card grows while typing. The edit ends through
 * CommitEdit (Enter, focus loss, viewport change, Ctrl+wheel, or a click elsewhere) or CancelEdit
 * (Escape). Both end in RemoveEditBox, which unhooks handlers and disposes the controls. Earlier
 * messages can be recalled with the arrow keys inside the box or picked from a popup list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using WelteTo.Components;

namespace WelteTo.Canvas
{
    /// <summary>
    /// Custom attributes for the chat/prompt input component.
    /// Renders a dark-themed panel with a multiline input area and a
    /// "Send" button — mirroring the Cyneza prompt drawer UI —
    /// plus Git-style up/down history navigation.
    /// </summary>
    public sealed class CynezaChatAttributes : GH_ComponentAttributes
    {
        // ── Layout constants ──────────────────────────────────────

        private const float Padding = 8f;
        /// <summary>
        /// HeaderH is the band above the input field. Layout adds it to Padding, the measured input
        /// height and BtnGap to get the card height, so the card is 32 units taller than the field.
        /// </summary>
        private const float HeaderH = 20f;
        /// <summary>
        /// These bounds clamp MeasureInputHeight. Each line past the first adds LineH, so 20 lines
        /// would want 18 + 19 × 5.5 = 122.5 units and are held at 120.
        /// </summary>
        private const float MinInputH = 18f;
        private const float MaxInputH = 120f;
        private const float LineH = 5.5f;          // line height for wrapped text estimate
        private const float InputGap = 4f;
        private const float SendBtnW = 40f;
        private const float SendBtnH = 18f;
        private const float BtnGap = 4f;
        private const float BottomPad = 8f;
        private const float HandleW = 13f;
        private const float HandleH = 8f;
        private const float HandleGap = 6f;
        private const float HandleR = 4f;

        /// <summary>
        /// Fixed width for the prompt card (kept wider than the smallest tile).
        /// </summary>
        private const float BlockW = 420f;
        /// <summary>
        /// Moves the output grip's pivot one unit above the vertical center of the text field in
        /// Layout.
        /// </summary>
        private const float GripWireCenterOffsetY = -1f;

        /// <summary>
        /// Size of the history hit box, right-aligned in the header by Layout. HistBtnH also sets
        /// the height of the title row in Render.
        /// </summary>
        private const float HistBtnW = 40f;
        private const float HistBtnH = 12f;

        // ── State ─────────────────────────────────────────────────

        private RectangleF _inputBounds;
        /// <summary>
        /// Hit rectangles in canvas coordinates, filled in by Layout. The mouse handlers test
        /// CanvasLocation against them and the render methods draw into them, so they hold
        /// meaningful values only after a layout pass.
        /// </summary>
        private RectangleF _sendBounds;
        private RectangleF _histBtnBounds;
        /// <summary>
        /// Hover flags set by RespondToMouseMove. The render methods use them to pick lighter fills
        /// and borders.
        /// </summary>
        private bool _inputHover;
        private bool _sendHover;
        private bool _histHover;

        // In-place editing
        private bool _editing;
        /// <summary>
        /// The panel hosts the text box and scroll bar and is added to the canvas control's own
        /// children. It and the two controls below are non-null only between StartEdit and
        /// RemoveEditBox.
        /// </summary>
        private System.Windows.Forms.Panel _editPanel;
        private System.Windows.Forms.TextBox _editBox;
        private System.Windows.Forms.VScrollBar _editScroll;
        /// <summary>
        /// Remembers which canvas was subscribed to in StartEdit, so RemoveEditBox unhooks the same
        /// instance.
        /// </summary>
        private GH_Canvas _editCanvas;
        /// <summary>
        /// Message at the moment editing began. CancelEdit restores it because EditBox_TextChanged
        /// has already pushed every keystroke into the component.
        /// </summary>
        private string _editStartMessage;
        /// <summary>
        /// Pixel width of the scroll bar. It is also subtracted from the text box width whenever
        /// the bar is shown.
        /// </summary>
        private const int ScrollBarW = 12;
        // ── Helpers ───────────────────────────────────────────────

        private CynezaInputComponent Comp
            => (CynezaInputComponent)Owner;

        // ── Constructor ───────────────────────────────────────────

        public CynezaChatAttributes(CynezaInputComponent owner)
            : base(owner)
        {
        }

        // ── Message balloon suppression ──────────────────────────

        /// <summary>
        /// Hides the Grasshopper error/warning balloon above the component.
        /// </summary>
        public override bool AllowMessageBalloon => false;

        /// <summary>
        /// Estimates the height needed for the input field based on text content.
        /// </summary>
        private float MeasureInputHeight()
        {
            // Null or empty messages return the minimum height without measuring.
            string text = Comp.CurrentMessage;
            if (string.IsNullOrEmpty(text))
                return MinInputH;

            // Counts hard line breaks, so a message containing two '\n' characters counts as at
            // least three lines.
            int lineCount = 1;
            for (int i = 0; i < text.Length; i++)
                if (text[i] == '\n') lineCount++;

            // Approximate wrap using measured text height at the field width
            float wrapW = 348f; // field width minus padding

            // A throwaway 1×1 bitmap supplies a Graphics object for MeasureString, because layout
            // runs without a drawing surface.
            using (Bitmap dummy = new Bitmap(1, 1))
            using (Graphics measureG = Graphics.FromImage(dummy))
            {
                // Measures with wrapping at 348 units and turns the height into a line count by
                // dividing by LineH and rounding up. For example, a measured height of 24 gives
                // ceil(24 / 5.5) = 5 lines.
                SizeF textSize = measureG.MeasureString(text, CynezaDrawing.DrawerValueFont, (int)wrapW);
                int wrappedLines = (int)Math.Ceiling(textSize.Height / LineH);
                // The larger of the hard-break count and the wrapped count wins, so either long
                // lines or many breaks can grow the field.
                int totalLines = Math.Max(lineCount, wrappedLines);

                // Each line past the first adds LineH. Three lines give 18 + 2 × 5.5 = 29, which
                // is inside the 18–120 clamp and is returned as is.
                float desired = MinInputH + (totalLines - 1) * LineH;
                return Math.Min(Math.Max(desired, MinInputH), MaxInputH);
            }
        }

        // ── Layout ───────────────────────────────────────────────

        protected override void Layout()
        {
            // Layout re-runs whenever it is expired, so the card height follows the message. With
            // the minimum field height of 18, the card is 20 + 8 + 18 + 4 = 50 units tall.
            float inputH = MeasureInputHeight();
            float totalH = HeaderH + Padding + inputH + BtnGap;

            // Bounds is anchored at Pivot with the fixed width of 420, so moving the component
            // only changes Pivot and everything below follows it.
            Bounds = new RectangleF(Pivot, new SizeF(BlockW, totalH));

            // Input text field
            float inputW = 360f;
            // The field starts 8 units in and 24 units down (HeaderH + InputGap) and is 360 wide.
            // Send sits 4 units to its right and is bottom-aligned with it, so 8 + 360 + 4 + 40 =
            // 412 of the 420 width is used. The history hit box starts 420 − 8 − 40 = 372 units
            // in.
            _inputBounds = new RectangleF(
                Pivot.X + 8f,
                Pivot.Y + HeaderH + InputGap,
                inputW,
                inputH);

            // Send button (right of input field, near bottom)
            _sendBounds = new RectangleF(
                _inputBounds.Right + 4f,
                _inputBounds.Bottom - SendBtnH,
                SendBtnW,
                SendBtnH);

            // History toggle button (right side of header)
            _histBtnBounds = new RectangleF(
                Pivot.X + Bounds.Width - 8f - HistBtnW,
                Pivot.Y + 8f,
                HistBtnW,
                HistBtnH);

            // Grip handle at output (right side)
            // Center the grip's 19×14 wire body on the input text box vertical center.
            float handlePivotX = Bounds.Right + HandleGap + HandleW;
            // The grip is aligned with the middle of the field rather than the card, so it stays
            // beside the text as the field grows.
            float textCenterY = _inputBounds.Y + _inputBounds.Height * 0.5f;
            float handlePivotY = textCenterY + GripWireCenterOffsetY;
            // Each output parameter gets a pivot HandleGap + HandleW = 19 units right of the card.
            // Its grip box is 19×14, starts at the card's right edge and spans textCenterY ± 7.
            foreach (var param in Owner.Params)
            {
                // Parameters without an output grip keep their own attributes untouched.
                if (param.Attributes.HasOutputGrip)
                {
                    param.Attributes.Pivot = new PointF(handlePivotX, handlePivotY);
                    param.Attributes.Bounds = new RectangleF(
                        Bounds.Right,
                        textCenterY - 7f,
                        19f,
                        14f);
                }
            }
        }

        // ── Mouse ────────────────────────────────────────────────

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Left clicks are tested in the order history, Send, field. Each match returns
            // Handled, so the base handler never sees it.
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                if (_histBtnBounds.Contains(e.CanvasLocation))
                {
                    // Any open edit is committed first, so the overlay is gone and CurrentMessage
                    // holds the typed text before the popup opens.
                    CommitEdit();
                    ShowHistoryPopup(sender);
                    return GH_ObjectResponse.Handled;
                }

                if (_sendBounds.Contains(e.CanvasLocation))
                {
                    // Committing before Send matters: it copies the box text into CurrentMessage
                    // and removes the overlay, so Send acts on what was typed.
                    CommitEdit();
                    Comp.Send();
                    sender.Refresh();
                    return GH_ObjectResponse.Handled;
                }

                // A click in the field opens the overlay editor. If one is already open, StartEdit
                // only refocuses it.
                if (_inputBounds.Contains(e.CanvasLocation))
                {
                    StartEdit(sender);
                    return GH_ObjectResponse.Handled;
                }

                // A left click reaching this handler outside the three areas ends any open edit,
                // then falls through to the base handling.
                if (_editing)
                    CommitEdit();
            }

            return base.RespondToMouseDown(sender, e);
        }

        public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // A double click in the field opens the editor the same way a single click does.
            if (_inputBounds.Contains(e.CanvasLocation))
            {
                StartEdit(sender);
                return GH_ObjectResponse.Handled;
            }

            return base.RespondToMouseDoubleClick(sender, e);
        }

        public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // All three flags are recomputed on every move. The canvas is refreshed only when one
            // of them changes, which avoids a redraw for each mouse move.
            bool oldInputHover = _inputHover;
            bool oldSendHover = _sendHover;
            bool oldHistHover = _histHover;

            _inputHover = _inputBounds.Contains(e.CanvasLocation);
            _sendHover = _sendBounds.Contains(e.CanvasLocation);
            _histHover = _histBtnBounds.Contains(e.CanvasLocation);

            if (oldInputHover != _inputHover || oldSendHover != _sendHover || oldHistHover != _histHover)
                sender.Refresh();

            return base.RespondToMouseMove(sender, e);
        }

        // ── In-place editing ──────────────────────────────────────

        private void StartEdit(GH_Canvas canvas)
        {
            // Re-entry while a box exists just moves focus back, so repeated clicks never stack a
            // second panel on the canvas.
            if (_editing && _editBox != null)
            {
                _editBox.Focus();
                return;
            }

            _editing = true;
            _editCanvas = canvas;
            // Snapshot taken before any keystroke, because typing overwrites CurrentMessage
            // immediately.
            _editStartMessage = Comp.CurrentMessage;
            // Projects the canvas-space field rectangle into canvas-control pixels, so the panel
            // covers the drawn field at the current zoom and pan.
            RectangleF viewportRect = canvas.Viewport.ProjectRectangle(_inputBounds);

            // The pixel size has floors of 60×18 and the font size a floor of 6, so the editor
            // stays usable when zoomed far out. For example, a font size of 9 at zoom 0.5 gives
            // 4.5, which is raised to 6.
            int editW = Math.Max(60, (int)viewportRect.Width);
            int editH = Math.Max(18, (int)viewportRect.Height);
            float fontSize = Math.Max(6f, CynezaDrawing.DrawerValueFont.Size * canvas.Viewport.Zoom);

            // ── Panel with TextBox + scrollbar ────────────────────

            _editPanel = new System.Windows.Forms.Panel
            {
                Location = new Point((int)viewportRect.X, (int)viewportRect.Y),
                Size = new Size(editW, editH),
                BackColor = CynezaDrawing.DrawerFieldBg,
                BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle,
            };

            // The scroll bar starts hidden with an empty 0–0 range. UpdateScrollState shows it and
            // sets its range once the text overflows.
            _editScroll = new System.Windows.Forms.VScrollBar
            {
                Dock = System.Windows.Forms.DockStyle.Right,
                Width = ScrollBarW,
                Visible = false,
                Minimum = 0,
                Maximum = 0,
                Value = 0,
                TabStop = false,
            };
            _editScroll.Scroll += EditScroll_Scroll;

            // TextBox is taller than the panel so text can scroll.
            _editBox = new System.Windows.Forms.TextBox
            {
                Multiline = true,
                WordWrap = true,
                AcceptsReturn = false,
                ScrollBars = System.Windows.Forms.ScrollBars.None,
                AutoSize = false,
                BorderStyle = System.Windows.Forms.BorderStyle.None,
                BackColor = CynezaDrawing.DrawerFieldBg,
                ForeColor = Color.FromArgb(255, 220, 220, 225),
                Font = new Font("Segoe UI", fontSize, FontStyle.Regular),
                Location = new Point(2, 0),
                Size = new Size(editW - 4, 10000),
                Text = Comp.CurrentMessage,
            };

            // Each handler attached here is detached one for one in RemoveEditBox, which also
            // disposes the font created above.
            _editBox.KeyDown += EditBox_KeyDown;
            _editBox.TextChanged += EditBox_TextChanged;
            _editBox.LostFocus += EditBox_LostFocus;
            _editBox.MouseWheel += EditBox_MouseWheel;

            _editPanel.Controls.Add(_editScroll);
            _editPanel.Controls.Add(_editBox);
            // The panel is parented to the canvas control itself and brought to the front, so it
            // paints over the Grasshopper drawing in the field's place.
            canvas.Controls.Add(_editPanel);
            _editPanel.BringToFront();

            // Focus goes to the box with the caret placed after the last character.
            _editBox.Focus();
            _editBox.Select(_editBox.Text.Length, 0);

            // Apply initial scroll state
            UpdateScrollState();

            // The panel position is a projection taken at a fixed zoom and pan. Any viewport
            // change therefore commits the edit through Canvas_ViewportChanged rather than leaving
            // the panel misplaced.
            canvas.ViewportChanged += Canvas_ViewportChanged;
            canvas.MouseWheel += Canvas_MouseWheel;
        }

        /// <summary>
        /// The modifier test is an equality, so only Control alone matches. Ctrl+Shift+wheel or a
        /// plain wheel leaves the edit open.
        /// </summary>
        private void Canvas_MouseWheel(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Don't interrupt editing while scrolling the component text area
            if (System.Windows.Forms.Control.ModifierKeys == System.Windows.Forms.Keys.Control)
                CommitEdit();
        }

        /// <summary>Content height of the text box (line count × line height).</summary>
        private int GetTextContentHeight()
        {
            // Returns 0 when no edit box exists, so callers need no separate null check.
            if (_editBox == null)
                return 0;
            // GetLineFromCharIndex at the end index gives the last line's index, so one is added
            // to count lines. For example, five lines at a font height of 15 give 5 × 15 + 4 = 79
            // pixels.
            int lines = _editBox.GetLineFromCharIndex(_editBox.TextLength) + 1;
            return lines * _editBox.Font.Height + 4;
        }

        /// <summary>
        /// Shows or hides the panel's scrollbar based on whether the text box content
        /// overflows the visible area. When the text is long enough, wraps are adjusted and the
        /// scrollbar is shown.
        /// </summary>
        private void UpdateScrollState()
        {
            // Returns without effect if any of the three controls is absent, for example after
            // RemoveEditBox has run.
            if (_editBox == null || _editScroll == null || _editPanel == null)
                return;

            // Both heights are in panel pixels: the estimated content height against the panel's
            // client height.
            int contentH = GetTextContentHeight();
            int visibleH = _editPanel.ClientSize.Height;

            if (contentH > visibleH)
            {
                // Text overflows — shrink the text box to make room for the scrollbar
                _editBox.Width = _editPanel.ClientSize.Width - ScrollBarW - 4;

                // Maximum is the content height and LargeChange the visible height. Content of 79
                // in a visible 40 therefore allows top values from 0 to 79 − 40 + 1 = 40.
                _editScroll.Visible = true;
                _editScroll.Maximum = contentH;
                _editScroll.LargeChange = Math.Max(1, visibleH);
                _editScroll.SmallChange = Math.Max(1, _editBox.Font.Height);

                // The reachable top value of a WinForms scroll bar is Maximum − LargeChange + 1.
                // The current value is pulled back to it when the text shrinks.
                int maxVal = Math.Max(0, _editScroll.Maximum - _editScroll.LargeChange + 1);
                if (_editScroll.Value > maxVal)
                {
                    _editScroll.Value = maxVal;
                }

                // The text box has no scroll bars of its own. Scrolling means moving it up inside
                // the clipping panel by the scroll value.
                _editBox.Top = -_editScroll.Value;
            }
            else
            {
                // Fits — give the text box the full panel width
                _editBox.Width = _editPanel.ClientSize.Width - 4;
                // When the text fits, the scroll position is reset and the box returns to the top
                // of the panel.
                _editScroll.Visible = false;
                _editScroll.Value = 0;
                _editBox.Top = 0;
            }
        }

        /// <summary>
        /// Dragging the bar maps its value directly to a negative top offset of the text box.
        /// </summary>
        private void EditScroll_Scroll(object sender, System.Windows.Forms.ScrollEventArgs e)
        {
            if (_editBox == null || _editScroll == null)
                return;
            _editBox.Top = -_editScroll.Value;
        }

        private void EditBox_MouseWheel(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // The wheel does nothing inside the box unless the scroll bar is showing, meaning the
            // text overflows.
            if (_editScroll == null || !_editScroll.Visible)
                return;

            // Each wheel event moves three font lines, upward for a positive delta, clamped to 0
            // through the reachable maximum. With a font height of 15 that is 45 pixels per event.
            int delta = e.Delta > 0 ? -_editScroll.SmallChange * 3 : _editScroll.SmallChange * 3;
            int maxScroll = Math.Max(0, _editScroll.Maximum - _editScroll.LargeChange + 1);
            int newValue = _editScroll.Value + delta;
            if (newValue < 0) newValue = 0;
            if (newValue > maxScroll) newValue = maxScroll;
            _editScroll.Value = newValue;
            _editBox.Top = -_editScroll.Value;
        }

        private void EditBox_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            // Plain Enter is consumed so no newline reaches the box. Shift+Enter is left to the
            // text box.
            if (e.KeyCode == System.Windows.Forms.Keys.Enter && !e.Shift)
            {
                // Enter sends the message (Shift+Enter inserts newline)
                e.Handled = true;
                e.SuppressKeyPress = true;
                // Commit runs before Send, so CurrentMessage holds the box text and the overlay is
                // removed when the message is sent.
                CommitEdit();
                Comp.Send();
            }
            else if (e.KeyCode == System.Windows.Forms.Keys.Escape)
            {
                // Escape discards the edit and restores the starting message.
                CancelEdit();
            }
            else if (e.KeyCode == System.Windows.Forms.Keys.Up && _editBox != null)
            {
                int line = _editBox.GetLineFromCharIndex(_editBox.SelectionStart);
                // History recall starts only with the caret on the first line, so the Up key still
                // moves between lines inside multiline text. The first line is numbered as the box
                // numbers it (Mono's TextBox counts lines from 1).
                if (line == _editBox.GetLineFromCharIndex(0) && Comp.History.Count > 0)
                {
                    // HistoryUp changes CurrentMessage. Writing it into the box fires TextChanged,
                    // which writes the same value back and re-lays out; the caret then goes to the
                    // end.
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    Comp.HistoryUp();
                    _editBox.Text = Comp.CurrentMessage;
                    _editBox.Select(_editBox.Text.Length, 0);
                }
            }
            else if (e.KeyCode == System.Windows.Forms.Keys.Down && _editBox != null)
            {
                // Down recalls history only with the caret on the last line and only while
                // HistoryIndex is non-negative. Otherwise the key moves between lines as usual.
                int line = _editBox.GetLineFromCharIndex(_editBox.SelectionStart);
                // This is the index of the last line, not a count, so it is compared directly with
                // the caret's line index.
                int totalLines = _editBox.GetLineFromCharIndex(_editBox.TextLength);
                if (line == totalLines && Comp.HistoryIndex >= 0)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    Comp.HistoryDown();
                    _editBox.Text = Comp.CurrentMessage;
                    _editBox.Select(_editBox.Text.Length, 0);
                }
            }
        }

        /// <summary>
        /// Returns without effect once the overlay is gone, since setting Text during teardown
        /// could otherwise reach a disposed panel.
        /// </summary>
        private void EditBox_TextChanged(object sender, EventArgs e)
        {
            if (_editBox == null || _editPanel == null)
                return;

            // Sync text back to the component's model
            Comp.CurrentMessage = _editBox.Text;

            // Force GH layout now so the component body grows to fit the new height and the panel
            // below is sized from the new input bounds
            ExpireLayout();
            // Running PerformLayout right after ExpireLayout calls Layout now, so _inputBounds
            // already holds the new height when it is projected below.
            PerformLayout();

            // Resize panel to fit updated wrapped content in viewport space
            if (_editCanvas != null)
            {
                // Re-projects the grown field so the panel tracks the card as lines are added,
                // with the same 60×18 pixel floors as StartEdit.
                RectangleF viewportRect = _editCanvas.Viewport.ProjectRectangle(_inputBounds);
                int editW = Math.Max(60, (int)viewportRect.Width);
                int editH = Math.Max(18, (int)viewportRect.Height);
                _editPanel.Location = new Point((int)viewportRect.X, (int)viewportRect.Y);
                _editPanel.Size = new Size(editW, editH);
            }

            // Adjust scroll state if text overflows the visible area
            UpdateScrollState();

            // Redraws the canvas so the card behind the panel shows its new height.
            Instances.InvalidateCanvas();
        }

        /// <summary>
        /// Losing focus, for example by clicking elsewhere in the window, keeps the typed text
        /// rather than discarding it.
        /// </summary>
        private void EditBox_LostFocus(object sender, EventArgs e)
        {
            CommitEdit();
        }

        /// <summary>
        /// Pan or zoom would leave the fixed-pixel panel misaligned, so the edit is committed
        /// instead.
        /// </summary>
        private void Canvas_ViewportChanged(object sender, EventArgs e)
        {
            CommitEdit();
        }

        private void CommitEdit()
        {
            // Does nothing outside an edit, which lets the mouse handlers call it without checking
            // _editing.
            if (!_editing)
                return;

            if (_editBox != null)
            {
                // Copies the box text once more even though TextChanged already did, then removes
                // the overlay and re-lays out the card around the committed text.
                Comp.CurrentMessage = _editBox.Text;
            }

            RemoveEditBox();
            ExpireLayout();
            Instances.InvalidateCanvas();
        }

        private void CancelEdit()
        {
            // Every keystroke was already written to the model; cancelling puts back the message
            // the edit started from.
            Comp.CurrentMessage = _editStartMessage;
            // RemoveEditBox already invalidates the canvas, so only the layout has to be expired
            // here.
            RemoveEditBox();
            ExpireLayout();
        }

        private void RemoveEditBox()
        {
            // The flag is cleared and the handlers detached before the panel leaves the canvas.
            // The focus loss caused by removal therefore cannot re-enter CommitEdit.
            _editing = false;

            if (_editBox != null)
            {
                _editBox.KeyDown -= EditBox_KeyDown;
                _editBox.TextChanged -= EditBox_TextChanged;
                _editBox.LostFocus -= EditBox_LostFocus;
                _editBox.MouseWheel -= EditBox_MouseWheel;
            }

            if (_editScroll != null)
            {
                _editScroll.Scroll -= EditScroll_Scroll;
            }

            if (_editPanel != null)
            {
                // Disposing a WinForms control also disposes its child controls, so the text box
                // and scroll bar go with the panel.
                _editPanel.Parent?.Controls.Remove(_editPanel);
                _editPanel.Dispose();
                _editPanel = null;
            }

            // Disposing the text box leaves the font it was given.
            _editBox?.Font.Dispose();
            // The fields are cleared so the null guards in the handlers and UpdateScrollState see
            // that no edit is open.
            _editBox = null;
            _editScroll = null;

            // Unsubscribes from the canvas captured in StartEdit, then drops the reference.
            if (_editCanvas != null)
            {
                _editCanvas.ViewportChanged -= Canvas_ViewportChanged;
                _editCanvas.MouseWheel -= Canvas_MouseWheel;
                _editCanvas = null;
            }

            Instances.InvalidateCanvas();
        }

        private void ShowHistoryPopup(GH_Canvas canvas)
        {
            // With an empty history the popup is never shown.
            var history = Comp.History;
            if (history.Count == 0)
                return;

            // Build list entries newest → oldest (matching on-screen navigation order)
            var items = new System.Collections.Generic.List<string>();
            // Entries are listed newest first, in the same order the Up key walks through them.
            for (int i = history.Count - 1; i >= 0; i--)
            {
                // Line breaks become spaces, so each entry fits on one row of the list.
                string msg = history[i].Replace('\n', ' ').Replace('\r', ' ');
                // Entries longer than 100 characters are cut to 97 plus "...", so no row exceeds
                // 100 characters.
                items.Add(msg.Length > 100 ? msg.Substring(0, 97) + "..." : msg);
            }

            // Popup anchored below the card like the component name dropdown,
            // using the card's width (with a small minimum so single-line history stays readable).
            GH_Viewport viewport = canvas.Viewport;
            // The anchor is a 1-unit strip 2 units below the card and as wide as it. It is
            // projected to canvas pixels and then to screen coordinates for the popup.
            RectangleF anchorCanvas = new RectangleF(
                Bounds.X,
                Bounds.Bottom + 2f,
                Bounds.Width,
                1f);
            RectangleF anchorViewport = viewport.ProjectRectangle(anchorCanvas);
            Point popAnchorScreen = canvas.PointToScreen(new Point((int)Math.Round(anchorViewport.X), (int)Math.Round(anchorViewport.Y)));
            // The popup width follows the card's on-screen width with a floor of 48 pixels for far
            // zoom-outs.
            int popMinW = Math.Max(48, (int)Math.Round(anchorViewport.Width));

            CynezaWorkflowPickerPopup.ShowAt(canvas, popAnchorScreen, items, -1, pickedIndex =>
            {
                // Convert displayed index back to newest-first history index
                int histIdx = history.Count - 1 - pickedIndex;
                // Display index 0 is the newest entry: with 5 entries, picking 0 gives history
                // index 4 and picking 4 gives 0. Indices outside the list are ignored.
                if (histIdx < 0 || histIdx >= history.Count)
                    return;
                Comp.CurrentMessage = history[histIdx];
                // Expiring the layout lets the field resize to the recalled message on the next
                // redraw.
                ExpireLayout();
                Instances.InvalidateCanvas();
            }, popMinW, 7.5f);
        }

        // ── Render ────────────────────────────────────────────────

        protected override void Render(GH_Canvas canvas, Graphics g, GH_CanvasChannel channel)
        {
            // Called on every channel pass, before the channel is checked.
            CynezaCanvasBranding.PaintDuringGhRender(canvas);
            if (channel == GH_CanvasChannel.Objects)
            {
                // Anti-aliasing and ClearType hints apply only to this card pass on the shared
                // Graphics object.
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                // Pivot equals the top-left of Bounds because Layout anchors Bounds there.
                float x = Pivot.X;
                float y = Pivot.Y;
                float w = Bounds.Width;
                float h = Bounds.Height;

                // Drop shadow
                using (GraphicsPath shadowPath = CynezaDrawing.CreateRoundedPath(x + CynezaDrawing.ShadowOffset, y + CynezaDrawing.ShadowOffset, w, h, CynezaDrawing.CardRadius))
                using (SolidBrush shadowBrush = new SolidBrush(CynezaDrawing.ShadowColor))
                {
                    // The shadow is filled first at an offset, so the card drawn over it leaves
                    // only the shifted edge visible.
                    g.FillPath(shadowBrush, shadowPath);
                }

                // Card background
                using (GraphicsPath cardPath = CynezaDrawing.CreateRoundedPath(x, y, w, h, CynezaDrawing.CardRadius))
                {
                    using (SolidBrush cardBrush = new SolidBrush(CynezaDrawing.CardBg))
                    g.FillPath(cardBrush, cardPath);

                    // A faint white diagonal gradient over the base fill, fading from alpha 18 to
                    // 6.
                    using (var glass = new LinearGradientBrush(
                        new PointF(x, y),
                        new PointF(x + w, y + h),
                        Color.FromArgb(18, 255, 255, 255),
                        Color.FromArgb(6, 255, 255, 255)))
                    {
                        g.FillPath(glass, cardPath);
                    }
                }

                // History toggle button (top-left pill)
                {
                    // A 22-unit pill at the top-left drawn only as decoration. Clicks on history
                    // are tested against _histBtnBounds at the right of the header.
                    float histX = x + 8f;
                    float histY = y + 8f;
                    float histW = 22f;
                    float histH = HistBtnH;
                    using (GraphicsPath histBtnPath = CynezaDrawing.CreateRoundedPath(histX, histY, histW, histH, histH * 0.5f))
                    {
                        using (SolidBrush histBgBrush = new SolidBrush(CynezaDrawing.HandleBg))
                        g.FillPath(histBgBrush, histBtnPath);

                        using (var histGlass = new LinearGradientBrush(
                            new PointF(histX, histY),
                            new PointF(histX + histW, histY + histH),
                            Color.FromArgb(25, 255, 255, 255),
                            Color.FromArgb(13, 255, 255, 255)))
                        {
                            g.FillPath(histGlass, histBtnPath);
                        }

                        using (Pen borderPen = new Pen(Color.FromArgb(40, 255, 255, 255), 0.5f))
                            g.DrawPath(borderPen, histBtnPath);
                    }

                    // Clock icon — refined vector
                    float cx = histX + histW * 0.5f;
                    float cy = histY + histH * 0.5f;
                    using (Pen iconPen = new Pen(Color.FromArgb(200, 156, 163, 175), 0.8f))
                    {
                        // A small ellipse with a short stroke below it, centered in the pill.
                        g.DrawEllipse(iconPen, cx - 3.0f, cy - 2.5f, 6.0f, 4.5f);
                        g.DrawLine(iconPen, cx - 1.0f, cy + 2.0f, cx - 2.5f, cy + 3.5f);
                    }
                }

                // Title — component NickName wins (e.g. CYNEZA PROMPT)
                string title = ((Owner.NickName ?? Owner.Name) ?? "CYNEZA PROMPT").ToUpperInvariant();
                // The title starts after the pill at 8 + 22 + 5 = 35 units in and ends 4 units
                // before the history hit box, with ellipsis trimming when it does not fit.
                float titleX = x + 8f + 22f + 5f;
                RectangleF titleBounds = new RectangleF(titleX, y + Padding, _histBtnBounds.X - titleX - 4f, HistBtnH);
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
                {
                    g.DrawString(title, CynezaDrawing.TitleFont, CynezaDrawing.TitleBrush, titleBounds, sf);
                }

                // History toggle button
                RenderHistoryButton(g);

                // Input field (when not editing)
                RenderInputField(g);

                // Send button
                RenderSendButton(g);

                // Grip handle — aligned with the text input line, not the card vertical center
                float textCenterY = _inputBounds.Y + _inputBounds.Height * 0.5f;
                // DrawHandle takes a top-left corner, so half of HandleH (4 units) is subtracted
                // to center the 13×8 body on the field's middle.
                DrawHandle(g, x + w + HandleGap, textCenterY - HandleH * 0.5f);

                // Locked overlay
                if (Owner.Locked)
                {
                    // A translucent dark fill over the whole card when the component is locked.
                    using (SolidBrush overlayBrush = new SolidBrush(Color.FromArgb(80, 40, 40, 40)))
                    using (GraphicsPath overlayPath = CynezaDrawing.CreateRoundedPath(x, y, w, h, CynezaDrawing.CardRadius))
                    {
                        g.FillPath(overlayBrush, overlayPath);
                    }
                }
            }
            else if (channel == GH_CanvasChannel.Wires)
            {
                // Wires are left to the base attributes, which draw connections from the grips
                // placed in Layout.
                base.Render(canvas, g, channel);
            }
            else if (channel == GH_CanvasChannel.Overlay && Selected)
            {
                // The selection outline is drawn only when selected, 3 units outside the card on
                // each side, in the overlay channel.
                RectangleF expanded = RectangleF.Inflate(Bounds, 3f, 3f);
                using (GraphicsPath selPath = CynezaDrawing.CreateRoundedPath(expanded.X, expanded.Y, expanded.Width, expanded.Height, 10f))
                using (Pen selPen = new Pen(CynezaDrawing.BrandPrimary, 2f))
                {
                    g.DrawPath(selPen, selPath);
                }
            }
        }

        /// <summary>
        /// Renders the input field as a static rounded rect.
        /// When editing, draws nothing (the WinForms TextBox is on top).
        /// </summary>
        private void RenderInputField(Graphics g)
        {
            // While editing, the WinForms text box covers this area, so nothing is drawn here.
            if (_editing)
                return;

            RectangleF r = _inputBounds;
            // Hover lightens the fill and doubles the border alpha from 30 to 60.
            Color bg = _inputHover ? Color.FromArgb(255, 45, 47, 52) : CynezaDrawing.DrawerFieldBg;

            using (GraphicsPath path = CynezaDrawing.CreateRoundedPath(r.X, r.Y, r.Width, r.Height, CynezaDrawing.DrawerFieldRadius))
            {
                using (SolidBrush brush = new SolidBrush(bg))
                    g.FillPath(brush, path);

                using (Pen borderPen = new Pen(Color.FromArgb(_inputHover ? 60 : 30, 255, 255, 255), 0.5f))
                    g.DrawPath(borderPen, path);
            }

            // Placeholder text
            string text = string.IsNullOrEmpty(Comp.CurrentMessage)
                ? "Type your prompt…"
                : Comp.CurrentMessage;

            // An empty message shows the placeholder in the label brush instead of the value
            // brush.
            bool isPlaceholder = string.IsNullOrEmpty(Comp.CurrentMessage);
            float textLeft = r.X + 6f;
            // Text is inset 6 units from the left and 3 from the top and bottom of the field.
            RectangleF textBounds = new RectangleF(textLeft, r.Y + 3f, r.Width - 8f, r.Height - 6f);

            Brush fieldTextBrush = isPlaceholder
                ? CynezaDrawing.DrawerLabelBrush
                : CynezaDrawing.DrawerValueBrush;

            // Text with no '\n', including the placeholder, is centered vertically. Text with line
            // breaks is top-aligned so its first line starts at the top of the taller field.
            bool singleLine = isPlaceholder || !Comp.CurrentMessage.Contains("\n");
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Near,
                LineAlignment = singleLine ? StringAlignment.Center : StringAlignment.Near,
                Trimming = StringTrimming.EllipsisCharacter })
            {
                g.DrawString(text, CynezaDrawing.DrawerValueFont, fieldTextBrush, textBounds, sf);
            }
        }

        private void RenderHistoryButton(Graphics g)
        {
            // Without history the button ignores hover and its icon is dimmed, matching
            // ShowHistoryPopup doing nothing on an empty list.
            bool hasHistory = Comp.History.Count > 0;
            RectangleF r = _histBtnBounds;
            Color bg = _histHover && hasHistory ? Color.FromArgb(255, 45, 47, 52) : CynezaDrawing.DrawerFieldBg;

            using (GraphicsPath path = CynezaDrawing.CreateRoundedPath(r.X, r.Y, r.Width, r.Height, 6f))
            {
                using (SolidBrush brush = new SolidBrush(bg))
                    g.FillPath(brush, path);

                using (Pen borderPen = new Pen(Color.FromArgb(_histHover && hasHistory ? 60 : 30, 255, 255, 255), 0.5f))
                    g.DrawPath(borderPen, path);
            }

            // Refined clock icon (smaller for compact button)
            float cx = r.X + r.Width * 0.5f;
            float cy = r.Y + r.Height * 0.5f;
            Color iconColor = hasHistory
                ? (_histHover ? Color.FromArgb(220, 200, 200, 210) : Color.FromArgb(200, 156, 163, 175))
                : Color.FromArgb(100, 110, 110, 115);
            // A clock of radius 3.2 centered in the hit box, with hands drawn from the center
            // upward and toward the lower right.
            float clockR = 3.2f;
            using (Pen iconPen = new Pen(iconColor, 0.7f))
            {
                g.DrawEllipse(iconPen, cx - clockR, cy - clockR, clockR * 2, clockR * 2);
                g.DrawLine(iconPen, cx, cy - clockR * 0.6f, cx, cy);
                g.DrawLine(iconPen, cx, cy, cx + clockR * 0.5f, cy + clockR * 0.3f);
            }

            // Chevron/caret (∨)
            float chX = cx + clockR + 3.5f;
            // The downward caret sits 3.5 units right of the clock circle, in the same color as
            // the icon.
            using (Pen caretPen = new Pen(iconColor, 0.7f) { LineJoin = LineJoin.Round })
            {
                g.DrawLine(caretPen, chX - 1.5f, cy - 1.2f, chX, cy + 1.2f);
                g.DrawLine(caretPen, chX, cy + 1.2f, chX + 1.5f, cy - 1.2f);
            }
        }

        private void RenderSendButton(Graphics g)
        {
            RectangleF r = _sendBounds;
            // Hover swaps to the hover fill. The label is centered in the full button rectangle.
            Color bg = _sendHover ? CynezaDrawing.ButtonBgHover : CynezaDrawing.ButtonBg;

            using (GraphicsPath path = CynezaDrawing.CreateRoundedPath(r.X, r.Y, r.Width, r.Height, 6f))
            {
                using (SolidBrush brush = new SolidBrush(bg))
                    g.FillPath(brush, path);
            }

            using (StringFormat sf = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            })
            {
                g.DrawString("Send", CynezaDrawing.ButtonFont, CynezaDrawing.ButtonTextBrush,
                    r, sf);
            }
        }

        /// <summary>
        /// Draws the 13×8 rounded grip body with its top-left corner at the given point: base fill,
        /// faint gradient, then a thin border.
        /// </summary>
        private static void DrawHandle(Graphics g, float x, float y)
        {
            using (GraphicsPath bodyPath = CynezaDrawing.CreateRoundedPath(x, y, HandleW, HandleH, 4f))
            {
                using (SolidBrush bodyBrush = new SolidBrush(CynezaDrawing.HandleBg))
                    g.FillPath(bodyBrush, bodyPath);

                using (var glassBrush = new LinearGradientBrush(
                    new PointF(x, y),
                    new PointF(x + HandleW, y + HandleH),
                    Color.FromArgb(20, 255, 255, 255),
                    Color.FromArgb(8, 255, 255, 255)))
                {
                    g.FillPath(glassBrush, bodyPath);
                }

                using (Pen borderPen = new Pen(Color.FromArgb(30, 255, 255, 255), 0.5f))
                    g.DrawPath(borderPen, bodyPath);
            }
        }
    }
}
