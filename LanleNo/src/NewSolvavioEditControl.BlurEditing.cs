using System;
using System.Collections.Generic;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using SS3Core;
using System.Drawing.Imaging;
using MediaCore;


namespace LanleNo
{
    public partial class NewSolvavioEditControl : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Pixelates bounds in 4x4 blocks. The first pass stores, at each block's top-left pixel in
        /// a scratch copy, the average of a (2 * blurFactor + 1) square window of source pixels
        /// clipped to bounds. The second pass gives each pixel in bounds its block's average, or
        /// the source pixel when exclude is set. The Ellipse shape limits writes to the inscribed
        /// ellipse. Offsets treat rows as packed, 3 * m_FRAME_WIDTH bytes apart, with no use of
        /// Stride, so all three bitmaps must have at least frame size.
        /// </summary>
        private unsafe void ApplyBlurToArea(Bitmap source, Bitmap editBitmap, Rectangle bounds, NewSolvavioEditControl.ObfuscationType type, bool exclude)
        {
            // Holding the lock on editBitmap keeps two calls from writing the same target bitmap
            // at once.
            lock (editBitmap)
            {
                // The clone is a scratch buffer of frame size. Averages are written only at block
                // corners, and only those corners are read back later.
                Bitmap averageBitmap = (Bitmap)source.Clone();
                BitmapData averageData = averageBitmap.LockBits(new Rectangle(0, 0, this.m_FRAME_WIDTH, this.m_FRAME_HEIGHT), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
                IntPtr averageScan0 = averageData.Scan0;
                // The source is only read, so it is locked read-only. Its pixels are also what
                // exclude mode copies back.
                BitmapData sourceData = source.LockBits(new Rectangle(0, 0, this.m_FRAME_WIDTH, this.m_FRAME_HEIGHT), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                IntPtr sourceScan0 = sourceData.Scan0;
                BitmapData editData = editBitmap.LockBits(new Rectangle(0, 0, this.m_FRAME_WIDTH, this.m_FRAME_HEIGHT), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
                IntPtr editScan0 = editData.Scan0;

                try
                {
                    // sourcePixels reads the untouched source frame, editPixels writes the frame
                    // being edited, and averagePixels holds the block averages.
                    byte* sourcePixels = (byte*)sourceScan0.ToPointer();
                    byte* editPixels = (byte*)editScan0.ToPointer();
                    byte* averagePixels = (byte*)averageScan0.ToPointer();

                    // blur the outside of the area if it's an exclude, otherwise blur the inside
                    if (!exclude)
                    {
                        // blur the area inside the boundaries
                        for (int blockX = bounds.Left; blockX < bounds.Right; blockX += 4)
                        {
                            // Blocks step by 4 from bounds.Left and bounds.Top. For example, Left
                            // 10 and Right 20 give block columns at 10, 14 and 18, and the second
                            // pass uses the same grid.
                            for (int blockY = bounds.Top; blockY < bounds.Bottom; blockY += 4)
                            {
                                // This is the byte offset of the block's top-left pixel. With a
                                // frame width of 640, blockY 2 and blockX 5, it is 3 * (1280 + 5)
                                // = 3855.
                                int averageOffset = 3 * (this.m_FRAME_WIDTH * blockY + blockX);
                                int sampleCount = 0;
                                int redSum = 0;
                                int blueSum = 0;
                                int greenSum = 0;
                                // With blurFactor 2 the window is 5x5, so at most 25 pixels are
                                // summed per block. Rows outside bounds are skipped.
                                for (int dy = -this.blurFactor; dy <= this.blurFactor; dy++)
                                {
                                    if (blockY + dy >= bounds.Top && blockY + dy < bounds.Bottom)
                                    {
                                        // The offset starts at the window's leftmost column and
                                        // moves 3 bytes per column, because each 24bpp pixel is 3
                                        // bytes.
                                        int sampleOffset = 3 * (this.m_FRAME_WIDTH * (blockY + dy) + blockX - this.blurFactor);
                                        for (int dx = -this.blurFactor; dx <= this.blurFactor; dx++)
                                        {
                                            // Columns left of bounds are not summed, but the
                                            // offset still moves 3 bytes so it stays on the right
                                            // column. Columns at or past Right come last in the
                                            // row and read nothing, so the offset does not need to
                                            // move for them.
                                            if (blockX + dx < bounds.Left)
                                            {
                                                sampleOffset += 3;
                                            }
                                            else if (blockX + dx >= bounds.Left && blockX + dx < bounds.Right)
                                            {
                                                // GDI+ stores 24bpp pixels as blue, green, red,
                                                // which is why the sums are taken in that order.
                                                blueSum += (int)sourcePixels[sampleOffset++];
                                                greenSum += (int)sourcePixels[sampleOffset++];
                                                redSum += (int)sourcePixels[sampleOffset++];
                                                sampleCount++;
                                            }
                                        }
                                    }
                                }
                                // sampleCount is the number of pixels actually sampled. If none fall
                                // inside bounds, the block is written black instead of dividing by
                                // zero.
                                if (sampleCount > 0)
                                {
                                    // Integer division truncates. For example, a blue sum of 250
                                    // over 3 samples gives 83.
                                    averagePixels[averageOffset++] = (byte)(blueSum / sampleCount);
                                    averagePixels[averageOffset++] = (byte)(greenSum / sampleCount);
                                    averagePixels[averageOffset++] = (byte)(redSum / sampleCount);
                                }
                                else
                                {
                                    averagePixels[averageOffset++] = 0;
                                    averagePixels[averageOffset++] = 0;
                                    averagePixels[averageOffset++] = 0;
                                }
                            }
                        }
                    }

                    // The half sizes truncate, so a width of 11 gives 5. They serve as the ellipse
                    // radii below.
                    long halfWidth = bounds.Width / 2;
                    long halfHeight = bounds.Height / 2;
                    int columnInBlock = 0;
                    int blockLeft;
                    // x/y walk every pixel, while blockLeft/blockTop stay on the top-left corner
                    // of the current 4x4 block and jump by 4 after every 4 pixels. Every pixel
                    // therefore reads its block's average from averagePixels.
                    int x = blockLeft = bounds.Left;
                    while (x < bounds.Right)
                    {
                        // After 4 columns, the block origin moves right by 4. Each pixel therefore
                        // maps to the corner of the 4x4 block that the first pass averaged.
                        if (columnInBlock > 3)
                        {
                            columnInBlock = 0;
                            blockLeft += 4;
                        }
                        // The row counter and block top start over for each column.
                        int rowInBlock = 0;
                        int blockTop;
                        int y = blockTop = bounds.Top;
                        while (y < bounds.Bottom)
                        {
                            if (rowInBlock > 3)
                            {
                                rowInBlock = 0;
                                blockTop += 4;
                            }
                            // Offset of the block's averaged pixel in averagePixels. pixelOffset is
                            // the offset of the pixel being written.
                            int averageOffset = 3 * (this.m_FRAME_WIDTH * blockTop + blockLeft);
                            int pixelOffset = 3 * (this.m_FRAME_WIDTH * y + x);
                            if (x >= bounds.Left && x < bounds.Right && y >= bounds.Top && y < bounds.Bottom)
                            {
                                if (type == NewSolvavioEditControl.ObfuscationType.Rectangle)
                                {
                                    if (!exclude)
                                    {
                                        // Each byte of the pixel takes the matching byte of its
                                        // block's average, so the whole 4x4 block shows one color.
                                        editPixels[pixelOffset++] = averagePixels[averageOffset];
                                        editPixels[pixelOffset++] = averagePixels[averageOffset + 1];
                                        editPixels[pixelOffset++] = averagePixels[averageOffset + 2];
                                    }
                                    else
                                    {
                                        // C# evaluates the left element access, with the current
                                        // pixelOffset, before the right side increments it. Each
                                        // byte is therefore copied to the same position, which
                                        // restores the original pixel.
                                        editPixels[pixelOffset] = sourcePixels[pixelOffset++];
                                        editPixels[pixelOffset] = sourcePixels[pixelOffset++];
                                        editPixels[pixelOffset] = sourcePixels[pixelOffset++];
                                    }
                                }
                                else
                                {
                                    // work out if we're inside the ellipse first
                                    long offsetX = (long)(x - bounds.Left) - halfWidth;
                                    long offsetY = (long)(y - bounds.Top) - halfHeight;
                                    // These products are long because radii of 1000 already reach
                                    // 10^12, which is beyond int range.
                                    long xTerm = halfHeight * halfHeight * offsetX * offsetX;
                                    long yTerm = halfWidth * halfWidth * offsetY * offsetY;
                                    long limitTerm = halfWidth * halfWidth * halfHeight * halfHeight;
                                    // Pixels outside the ellipse keep whatever editBitmap already
                                    // held.
                                    if (xTerm + yTerm <= limitTerm)
                                    {
                                        if (!exclude)
                                        {
                                            editPixels[pixelOffset++] = averagePixels[averageOffset];
                                            editPixels[pixelOffset++] = averagePixels[averageOffset + 1];
                                            editPixels[pixelOffset++] = averagePixels[averageOffset + 2];
                                        }
                                        else
                                        {
                                            editPixels[pixelOffset] = sourcePixels[pixelOffset++];
                                            editPixels[pixelOffset] = sourcePixels[pixelOffset++];
                                            editPixels[pixelOffset] = sourcePixels[pixelOffset++];
                                        }
                                    }
                                }
                            }
                            y++;
                            rowInBlock++;
                        }
                        x++;
                        columnInBlock++;
                    }
                }
                catch
                {
                }
                finally
                {
                    // All three bitmaps are unlocked and the scratch clone is disposed, even when
                    // the pixel loops end early with an exception. The inner try stops a failing
                    // unlock from leaving the method.
                    try
                    {
                        source.UnlockBits(sourceData);
                        editBitmap.UnlockBits(editData);
                        averageBitmap.UnlockBits(averageData);
                        averageBitmap.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Linear interpolation of position and size between rectangle startRect at time startDate
        /// and rectangle endRect at time endDate. For example, Left 10 at 0 s and 30 at 2 s gives
        /// 20 at 1 s. A result with a negative Left or Top is clamped to 0, and its width or height
        /// shrinks by the same amount so the far edge stays put.
        /// </summary>
        private Rectangle ScaleRect(Rectangle startRect, DateTime startDate, Rectangle endRect, DateTime endDate, DateTime date)
        {
            // The time fraction is (date - startDate) / (endDate - startDate) in milliseconds. It
            // is not clamped, so dates outside the range extrapolate. The cast to int truncates
            // toward zero, so 20.7 gives 20.
            int left = (int)((double)startRect.Left + (date - startDate).TotalMilliseconds / (endDate - startDate).TotalMilliseconds * (double)(endRect.Left - startRect.Left));
            int top = (int)((double)startRect.Top + (date - startDate).TotalMilliseconds / (endDate - startDate).TotalMilliseconds * (double)(endRect.Top - startRect.Top));
            int width = (int)((double)startRect.Width + (date - startDate).TotalMilliseconds / (endDate - startDate).TotalMilliseconds * (double)(endRect.Width - startRect.Width));
            int height = (int)((double)startRect.Height + (date - startDate).TotalMilliseconds / (endDate - startDate).TotalMilliseconds * (double)(endRect.Height - startRect.Height));
            // For example, left -3 with width 10 becomes left 0 with width 7, so the right edge
            // stays at 7.
            if (left < 0)
            {
                width += left;
                left = 0;
            }
            if (top < 0)
            {
                height += top;
                top = 0;
            }
            return new Rectangle(left, top, width, height);
        }

        /// <summary>
        /// Among the entries at the current averaged time, this finds the newest whose rectangle
        /// contains point. An 8-pixel band inside its edge gives the N, S, E, W or corner handles,
        /// and everything else gives Middle. Out-of-frame points and points over no region return
        /// Miss with selected_id -1.
        /// </summary>
        private NewSolvavioEditControl.Compass HitTest(Point point, out long selected_id)
        {
            // selected_id is overwritten for each region at the current time that is examined, and
            // is -1 again when the result is Miss.
            selected_id = -1L;

            // Only the upper limits are checked here. Negative coordinates go on to the region
            // tests.
            if (point.X >= this.m_FRAME_WIDTH || point.Y >= this.m_FRAME_HEIGHT)
            {
                return NewSolvavioEditControl.Compass.Miss;
            }

            // important: find the last item created, so that new items take precedence
            NewSolvavioEditControl.ObfuscationDetails od = null;
            // Scanning from the end lets later entries win where regions overlap. MouseDownBlur
            // moves a clicked entry to the end, so the last-clicked region takes precedence.
            for (int i = this.m_ObfuscationDetails.Count - 1; i >= 0; --i)
            {
                if (m_ObfuscationDetails[i].time == CurrentAveragedTime)
                {
                    od = (NewSolvavioEditControl.ObfuscationDetails)this.m_ObfuscationDetails[i].Clone();
                    Rectangle innerRect;
                    innerRect = this.m_ObfuscationDetails[i].rect;
                    // Shrinking by 8 on each side marks the handle band. Rectangle (0, 0, 100, 50)
                    // gives an inner rectangle (8, 8, 84, 34).
                    innerRect.Inflate(-8, -8);
                    Rectangle regionRect;
                    regionRect = this.m_ObfuscationDetails[i].rect;
                    selected_id = this.m_ObfuscationDetails[i].id;
                    if (regionRect.Contains(point))
                    {
                        // Edge handles leave 4 pixels clear at each end of the inner span. With
                        // rect (0, 0, 100, 50), X from 12 to 88 with Y < 8 gives N, and with Y >=
                        // 42 it gives S.
                        if (point.X >= innerRect.Left + 4 && point.X <= innerRect.Right - 4)
                        {
                            if (point.Y < innerRect.Top)
                            {
                                return NewSolvavioEditControl.Compass.N;
                            }
                            if (point.Y >= innerRect.Bottom)
                            {
                                return NewSolvavioEditControl.Compass.S;
                            }
                        }
                        else if (point.Y >= innerRect.Top + 4 && point.Y <= innerRect.Bottom - 4)
                        {
                            // With the same rect, Y from 12 to 38 and X < 8 gives W, and X >= 92
                            // gives E.
                            if (point.X < innerRect.Left)
                            {
                                return NewSolvavioEditControl.Compass.W;
                            }
                            if (point.X >= innerRect.Right)
                            {
                                return NewSolvavioEditControl.Compass.E;
                            }
                        }
                        else if (point.Y < innerRect.Top)
                        {
                            // Corner zones need both coordinates in the band. A point such as (10,
                            // 3) lies between a corner and an edge zone, matches no return and
                            // falls through to Middle.
                            if (point.X >= innerRect.Right)
                            {
                                return NewSolvavioEditControl.Compass.NE;
                            }
                            if (point.X < innerRect.Left)
                            {
                                return NewSolvavioEditControl.Compass.NW;
                            }
                        }
                        else if (point.Y >= innerRect.Bottom)
                        {
                            if (point.X >= innerRect.Right)
                            {
                                return NewSolvavioEditControl.Compass.SE;
                            }
                            if (point.X < innerRect.Left)
                            {
                                return NewSolvavioEditControl.Compass.SW;
                            }
                        }
                        // The point is inside the rectangle but in no handle zone.
                        return NewSolvavioEditControl.Compass.Middle;
                    }
                }
            }
            selected_id = -1L;
            return NewSolvavioEditControl.Compass.Miss;
        }

        /// <summary>
        /// Returns the smallest positive id that is not yet a key of the bounds dictionary. Keys
        /// {1, 2, 4} give 3, so ids freed by removal are used again. The scan is linear in the
        /// number of ids in use.
        /// </summary>
        private long GetFirstFreeID()
        {
            long candidateId = 1L;
            while (candidateId < 9223372036854775807L)
            {
                if (!this.m_ObfuscationBounds.ContainsKey(candidateId))
                {
                    return candidateId;
                }
                candidateId += 1L;
            }
            return -1L;
        }

        /// <summary>
        /// Starts a drag in DFace mode while not playing. It reads and sets the drag state that
        /// MouseMoveBlur and MouseUpBlur then use.
        /// </summary>
        private void MouseDownBlur(object sender, MouseEventArgs e)
        {
            if (!this.Enabled || this.CurrentControlMode != NewSolvavioEditControl.ControlMode.DFace || this.m_bPlaying)
            {
                return;
            }
            if (!this.DrawRectangle.Contains(e.Location))
            {
                return;
            }
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            this.IsBlurVisible = false;
            // Capturing the mouse keeps move events coming outside the control, and it sends
            // MouseMoveBlur into its editing branch instead of its cursor branch.
            this.Capture = true;
            int detailIndex = 0;
            // recalibrate point for top left corner = (0, 0), so that we work in "target space"
            Point targetPoint = this.AdaptPoint(e.Location, this.DrawRectangle, new Rectangle(Point.Empty, this.TargetSize));

            this.m_ptDragStart = targetPoint;
            // All three modes are cleared before one is chosen from the hit test below.
            this.m_bDragSizing = (this.m_bDragMoving = (this.m_bDragCreating = false));
            this.m_nDragSizeDirectionUpEquals0 = NewSolvavioEditControl.Compass.Middle;
            long id;
            NewSolvavioEditControl.Compass compass = this.HitTest(targetPoint, out id);
            this.m_rectDragStart = Rectangle.Empty;
            int hitIndex = -1;
            NewSolvavioEditControl.ObfuscationDetails hitDetails = null;
            // Finds the clicked region's entry at the current time. The clone is marked locked,
            // which makes that frame a keyframe for the interpolation in MouseMoveBlur.
            for (detailIndex = 0; detailIndex < this.m_ObfuscationDetails.Count; detailIndex++)
            {
                if (m_ObfuscationDetails[detailIndex].time == CurrentAveragedTime && m_ObfuscationDetails[detailIndex].id == id)
                {
                    hitDetails = (NewSolvavioEditControl.ObfuscationDetails)this.m_ObfuscationDetails[detailIndex].Clone();
                    hitDetails.locked = true;
                    this.m_rectDragStart = hitDetails.rect;
                    hitIndex = detailIndex;
                    break;
                }
            }
            if (hitIndex >= 0)
            {
                this.m_ObfuscationDetails.RemoveAt(hitIndex);
                this.m_ObfuscationDetails.Add(hitDetails);
            }
            if (compass != NewSolvavioEditControl.Compass.Miss)
            {
                this.SelectedObfuscation = id;
                // The selected region's shape becomes the default shape for regions created later.
                for (detailIndex = 0; detailIndex < this.m_ObfuscationDetails.Count; detailIndex++)
                {
                    if (m_ObfuscationDetails[detailIndex].id == m_selectedObfuscation && m_ObfuscationDetails[detailIndex].time == CurrentAveragedTime)
                    {
                        this.m_typeForNewObfuscations = this.m_ObfuscationDetails[detailIndex].shape;
                    }
                }
            }
            if (compass == NewSolvavioEditControl.Compass.Middle)
            {
                this.m_bDragMoving = true;
            }
            else if (compass == NewSolvavioEditControl.Compass.Miss)
            {
                // A new region starts as a zero-size rectangle at the press point. MouseMoveBlur
                // grows it from m_rectDragStart.
                this.m_rectDragStart = new Rectangle(targetPoint.X, targetPoint.Y, 0, 0);
                this.m_bDragCreating = true;
                NewSolvavioEditControl.ObfuscationEffectiveBounds newBounds = new NewSolvavioEditControl.ObfuscationEffectiveBounds();
                newBounds.start = this.CurrentAveragedTime;
                // The new region is active from the current averaged time to the end of the
                // timeline. MouseUpBlur later sets the end to the last frame it copies.
                newBounds.end = this.ToAveragedTime(this.Timeline.End);
                newBounds.preciseStart = this.CurrentTime;
                newBounds.preciseEnd = this.Timeline.End;
                NewSolvavioEditControl.ObfuscationDetails newDetails = new NewSolvavioEditControl.ObfuscationDetails();
                newDetails.id = (this.SelectedObfuscation = this.GetFirstFreeID());
                newDetails.time = this.CurrentAveragedTime;
                newDetails.locked = true;
                newDetails.shape = this.m_typeForNewObfuscations;
                newDetails.visible = true;
                newDetails.rect = new Rectangle(targetPoint.X, targetPoint.Y, 0, 0);

                // An image region needs an image. Without one the method returns before anything
                // is added to either collection.
                if (newDetails.shape == NewSolvavioEditControl.ObfuscationType.Image)
                {
                    if (this.ImageForNewImageOverlays == null)
                    {
                        return;
                    }
                    newDetails.associatedImageIndex = this.AddImageToList(this.ImageForNewImageOverlays);
                }
                // The bounds entry is stored under the new id beside its first details entry.
                // GetFirstFreeID reads these keys, so this id is now taken.
                this.m_ObfuscationBounds[newDetails.id] = newBounds;
                this.m_ObfuscationDetails.Add(newDetails);
                this.SelectedObfuscation = newDetails.id;
            }
            else if (compass > NewSolvavioEditControl.Compass.Miss)
            {
                // Any handle hit starts a resize, and the handle that was hit tells MouseMoveBlur
                // which edges follow the pointer.
                this.m_bDragSizing = true;
                this.m_nDragSizeDirectionUpEquals0 = compass;
            }
            this.ForceReCompose();
            // MouseUpBlur checks this count to decide whether a final MouseMoveBlur pass with
            // interpolation is needed.
            this.m_NumMovesSinceDown = 0;
            return;
        }

        /// <summary>
        /// While the mouse is captured, this edits the selected region's entry at the current
        /// averaged time. Without capture, it only sets the cursor from HitTest. When called with
        /// 57069u and in move or resize mode, it also re-interpolates the region's entries on both
        /// sides of the current time.
        /// </summary>
        void MouseMoveBlur(uint nFlags, Point point)
        {
            try
            {
                if (!this.Enabled || this.CurrentControlMode != NewSolvavioEditControl.ControlMode.DFace || this.m_bPlaying)
                {
                    return;
                }
                // MouseUpBlur calls this with e.Location, so the final interpolation pass also
                // runs only when the release point lies inside DrawRectangle.
                if (!this.DrawRectangle.Contains(point))
                {
                    return;
                }
                int selectedIndex = 0;
                int detailIndex = 0;
                // recalibrate point for top left corner = (0, 0), so that we work in "target space"
                point = this.AdaptPoint(point, this.DrawRectangle, new Rectangle(Point.Empty, this.TargetSize));
                this.m_NumMovesSinceDown++;
                NewSolvavioEditControl.ObfuscationDetails editedDetails = new NewSolvavioEditControl.ObfuscationDetails();
                NewSolvavioEditControl.ObfuscationDetails originalDetails = new NewSolvavioEditControl.ObfuscationDetails();
                // An id of -1 means no selected entry was found, and the interpolation blocks
                // below check for it.
                originalDetails.id = -1L;
                if (this.Capture)
                {
                    selectedIndex = 0;
                    while (selectedIndex < this.m_ObfuscationDetails.Count)
                    {
                        if (this.m_ObfuscationDetails[selectedIndex].id == this.m_selectedObfuscation && m_ObfuscationDetails[selectedIndex].time == CurrentAveragedTime)
                        {
                            originalDetails = (NewSolvavioEditControl.ObfuscationDetails)this.m_ObfuscationDetails[selectedIndex].Clone();
                            editedDetails = (NewSolvavioEditControl.ObfuscationDetails)this.m_ObfuscationDetails[selectedIndex].Clone();
                            if (this.m_bDragCreating)
                            {
                                // Each edge moves only when the pointer passes the drag start on
                                // that side. With start (50, 50), rect (50, 50, 0, 0) and pointer
                                // (30, 70), the result is (30, 50, 20, 20).
                                int left = editedDetails.rect.Left;
                                if (point.X < this.m_rectDragStart.Left)
                                {
                                    left = point.X;
                                }
                                int top = editedDetails.rect.Top;
                                if (point.Y < this.m_rectDragStart.Top)
                                {
                                    top = point.Y;
                                }
                                int right = editedDetails.rect.Right;
                                if (point.X > this.m_rectDragStart.Left)
                                {
                                    right = point.X;
                                }
                                int bottom = editedDetails.rect.Bottom;
                                if (point.Y > this.m_rectDragStart.Top)
                                {
                                    bottom = point.Y;
                                }
                                editedDetails.rect = new Rectangle(left, top, right - left, bottom - top);
                            }
                            else if (this.m_bDragMoving)
                            {
                                // The offset is measured from the press point and applied to the
                                // rectangle as it was at the press, so it does not add up across
                                // moves. Start point (100, 100), rect (80, 80, 40, 40) and pointer
                                // (110, 95) give (90, 75, 40, 40).
                                Point dragOffset = point;
                                dragOffset.Offset(-this.m_ptDragStart.X, -this.m_ptDragStart.Y);
                                editedDetails.rect = this.m_rectDragStart;
                                editedDetails.rect.Offset(dragOffset);
                                editedDetails.locked = true;
                            }
                            else if (this.m_bDragSizing)
                            {
                                int top = editedDetails.rect.Top;
                                int left = editedDetails.rect.Left;
                                int bottom = editedDetails.rect.Bottom;
                                int right = editedDetails.rect.Right;
                                // Compass is tested as bit flags, so a corner handle runs two of
                                // these four blocks. Each block makes that axis span from the
                                // start rectangle's matching edge to the pointer, in either order.
                                // For S with start Bottom 60, pointer Y 70 gives top 60 and bottom
                                // 70, and pointer Y 50 gives top 50 and bottom 60.
                                if ((this.m_nDragSizeDirectionUpEquals0 & NewSolvavioEditControl.Compass.S) > NewSolvavioEditControl.Compass.Miss)
                                {
                                    if (point.Y > this.m_rectDragStart.Bottom)
                                    {
                                        top = this.m_rectDragStart.Bottom;
                                        bottom = point.Y;
                                    }
                                    else
                                    {
                                        top = point.Y;
                                        bottom = this.m_rectDragStart.Bottom;
                                    }
                                }
                                if ((this.m_nDragSizeDirectionUpEquals0 & NewSolvavioEditControl.Compass.N) > NewSolvavioEditControl.Compass.Miss)
                                {
                                    if (point.Y < this.m_rectDragStart.Top)
                                    {
                                        top = point.Y;
                                        bottom = this.m_rectDragStart.Top;
                                    }
                                    else
                                    {
                                        top = this.m_rectDragStart.Top;
                                        bottom = point.Y;
                                    }
                                }
                                if ((this.m_nDragSizeDirectionUpEquals0 & NewSolvavioEditControl.Compass.E) > NewSolvavioEditControl.Compass.Miss)
                                {
                                    if (point.X > this.m_rectDragStart.Right)
                                    {
                                        left = this.m_rectDragStart.Right;
                                        right = point.X;
                                    }
                                    else
                                    {
                                        left = point.X;
                                        right = this.m_rectDragStart.Right;
                                    }
                                }
                                if ((this.m_nDragSizeDirectionUpEquals0 & NewSolvavioEditControl.Compass.W) > NewSolvavioEditControl.Compass.Miss)
                                {
                                    if (point.X < this.m_rectDragStart.Left)
                                    {
                                        left = point.X;
                                        right = this.m_rectDragStart.Left;
                                    }
                                    else
                                    {
                                        left = this.m_rectDragStart.Left;
                                        right = point.X;
                                    }
                                }
                                editedDetails.rect = new Rectangle(left, top, right - left, bottom - top);
                                editedDetails.locked = true;
                            }
                            editedDetails.rect = this.ConstrainRect(editedDetails.rect);
                            // The edited clone replaces the entry at the same index, which keeps
                            // its place in the list and its drawing order.
                            this.m_ObfuscationDetails[selectedIndex] = editedDetails;
                            break;
                        }
                        selectedIndex++;
                    }
                    this.ForceReCompose();
                    // Finds the latest locked entry of this region before the current time. Every
                    // entry strictly between that keyframe and now is then re-interpolated toward
                    // originalDetails.rect, which is the rectangle from before this call's edit.
                    if (nFlags == 57069u && originalDetails.id >= 0L && (this.m_bDragSizing || this.m_bDragMoving))
                    {
                        NewSolvavioEditControl.ObfuscationDetails previousKeyframe = new NewSolvavioEditControl.ObfuscationDetails();
                        // A time of -1 marks that no earlier keyframe has been found yet.
                        previousKeyframe.time = -1.0;
                        for (detailIndex = 0; detailIndex < this.m_ObfuscationDetails.Count; detailIndex++)
                        {
                            if (this.m_ObfuscationDetails[detailIndex].id == originalDetails.id && m_ObfuscationDetails[detailIndex].time < CurrentAveragedTime)
                            {
                                if (this.m_ObfuscationDetails[detailIndex].locked && this.m_ObfuscationDetails[detailIndex].time > previousKeyframe.time)
                                {
                                    previousKeyframe = (NewSolvavioEditControl.ObfuscationDetails)this.m_ObfuscationDetails[detailIndex].Clone();
                                }
                            }
                        }

                        if (previousKeyframe.time >= -1.0)
                        {
                            previousKeyframe.time = Math.Max(previousKeyframe.time, 0.0);
                            Rectangle keyframeRect = previousKeyframe.rect;
                            Rectangle currentRect = originalDetails.rect;
                            // Times in seconds become offsets from DateTime.MinValue so that
                            // ScaleRect can subtract them and compare milliseconds.
                            DateTime keyframeDate = DateTime.MinValue.AddSeconds(previousKeyframe.time);
                            DateTime currentDate = DateTime.MinValue.AddSeconds(this.m_currentTime);
                            for (detailIndex = 0; detailIndex < this.m_ObfuscationDetails.Count; detailIndex++)
                            {
                                // Only entries strictly between the keyframe and the current time
                                // change, so both end rectangles stay as they are.
                                if (this.m_ObfuscationDetails[detailIndex].id == originalDetails.id && m_ObfuscationDetails[detailIndex].time > previousKeyframe.time && m_ObfuscationDetails[detailIndex].time < CurrentAveragedTime)
                                {
                                    NewSolvavioEditControl.ObfuscationDetails frameDetails = this.m_ObfuscationDetails[detailIndex];
                                    DateTime frameDate = DateTime.MinValue.AddSeconds(frameDetails.time);

                                    frameDetails.rect = this.ScaleRect(keyframeRect, keyframeDate, currentRect, currentDate, frameDate);
                                    this.m_ObfuscationDetails[detailIndex] = frameDetails;
                                }
                            }
                        }
                    }
                    if (nFlags == 57069u && originalDetails.id >= 0L && (this.m_bDragSizing || this.m_bDragMoving))
                    {
                        NewSolvavioEditControl.ObfuscationDetails nextKeyframe = new NewSolvavioEditControl.ObfuscationDetails();
                        // This large time means that no later keyframe has been found yet.
                        nextKeyframe.time = 999999999.0;
                        for (detailIndex = 0; detailIndex < this.m_ObfuscationDetails.Count; detailIndex++)
                        {
                            if (this.m_ObfuscationDetails[detailIndex].id == originalDetails.id && m_ObfuscationDetails[detailIndex].time > CurrentAveragedTime)
                            {
                                if (this.m_ObfuscationDetails[detailIndex].locked && this.m_ObfuscationDetails[detailIndex].time < nextKeyframe.time)
                                {
                                    nextKeyframe = (NewSolvavioEditControl.ObfuscationDetails)this.m_ObfuscationDetails[detailIndex].Clone();
                                }
                            }
                        }
                        // Entries strictly between now and the next locked keyframe are
                        // interpolated between that keyframe's rectangle and the just-edited
                        // current rectangle. Linear interpolation is symmetric, so the order of
                        // the two ends does not change the result.
                        if (nextKeyframe.time < 999999999.0)
                        {
                            Rectangle keyframeRect = nextKeyframe.rect;
                            Rectangle currentRect = this.m_ObfuscationDetails[selectedIndex].rect;
                            DateTime keyframeDate = DateTime.MinValue.AddSeconds(nextKeyframe.time);
                            DateTime currentDate = DateTime.MinValue.AddSeconds(this.m_currentTime);
                            for (detailIndex = 0; detailIndex < this.m_ObfuscationDetails.Count; detailIndex++)
                            {
                                if (this.m_ObfuscationDetails[detailIndex].id == originalDetails.id && m_ObfuscationDetails[detailIndex].time < nextKeyframe.time && m_ObfuscationDetails[detailIndex].time > CurrentAveragedTime)
                                {
                                    NewSolvavioEditControl.ObfuscationDetails frameDetails = this.m_ObfuscationDetails[detailIndex];
                                    DateTime frameDate = DateTime.MinValue.AddSeconds(frameDetails.time);
                                    frameDetails.rect = this.ScaleRect(keyframeRect, keyframeDate, currentRect, currentDate, frameDate);
                                    this.m_ObfuscationDetails[detailIndex] = frameDetails;
                                }
                            }
                        }
                        else
                        {
                            // With no later keyframe, every later entry of the region takes
                            // originalDetails.rect, the rectangle from before this call's edit.
                            for (detailIndex = 0; detailIndex < this.m_ObfuscationDetails.Count; detailIndex++)
                            {
                                if (this.m_ObfuscationDetails[detailIndex].id == originalDetails.id && m_ObfuscationDetails[detailIndex].time > CurrentAveragedTime)
                                {
                                    NewSolvavioEditControl.ObfuscationDetails frameDetails = this.m_ObfuscationDetails[detailIndex];
                                    frameDetails.rect = originalDetails.rect;
                                    this.m_ObfuscationDetails[detailIndex] = frameDetails;
                                }
                            }
                        }
                    }
                }
                else
                {
                    long hoverId = 0L;
                    // Without capture, hovering only shows which action a press would start.
                    NewSolvavioEditControl.Compass compass = this.HitTest(point, out hoverId);
                    if (compass == NewSolvavioEditControl.Compass.Middle)
                    {
                        Cursor.Current = Cursors.SizeAll;
                    }
                    else if (compass == NewSolvavioEditControl.Compass.Miss)
                    {
                        Cursor.Current = Cursors.Cross;
                    }
                    else if (compass == NewSolvavioEditControl.Compass.N || compass == NewSolvavioEditControl.Compass.S)
                    {
                        Cursor.Current = Cursors.SizeNS;
                    }
                    else if (compass == NewSolvavioEditControl.Compass.W || compass == NewSolvavioEditControl.Compass.E)
                    {
                        Cursor.Current = Cursors.SizeWE;
                    }
                    else if (compass == NewSolvavioEditControl.Compass.NE || compass == NewSolvavioEditControl.Compass.SW)
                    {
                        Cursor.Current = Cursors.SizeNESW;
                    }
                    else if (compass == NewSolvavioEditControl.Compass.NW || compass == NewSolvavioEditControl.Compass.SE)
                    {
                        Cursor.Current = Cursors.SizeNWSE;
                    }
                    else
                    {
                        // Any other compass value shows the plain arrow.
                        Cursor.Current = Cursors.Arrow;
                    }
                }
            }
            catch { }
            return;
        }
        
        /// <summary>
        /// Ends a drag. It finishes a new region, runs the final interpolation pass when the mouse
        /// moved, then restores blur display and clears the capture and drag flags.
        /// </summary>
        private void MouseUpBlur(object sender, MouseEventArgs e)
        {
            if (!this.Enabled || this.CurrentControlMode != NewSolvavioEditControl.ControlMode.DFace)
            {
                return;
            }
            if (this.m_bPlaying)
            {
                return;
            }
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            if (this.m_bDragCreating)
            {   
                for (int i = 0; i < this.m_ObfuscationDetails.Count; i++)
                {
                    if (this.m_ObfuscationDetails[i].id == this.m_selectedObfuscation && m_ObfuscationDetails[i].time == CurrentAveragedTime)
                    {
                        // A region smaller than 2 pixels in either dimension, such as a click
                        // without a drag, is removed along with its bounds entry, and selection is
                        // cleared to -1.
                        if (m_ObfuscationDetails[i].rect.Width < 2 || m_ObfuscationDetails[i].rect.Height < 2)
                        {
                            this.m_ObfuscationDetails.RemoveAt(i--);
                            if (this.m_ObfuscationBounds.ContainsKey(this.m_selectedObfuscation))
                            {
                                this.m_ObfuscationBounds.Remove(this.m_selectedObfuscation);
                            }
                            Capture = false;

                            SelectedObfuscation = -1;

                            this.m_bDragSizing = (this.m_bDragMoving = (this.m_bDragCreating = false));
                            this.IsBlurVisible = true;
                            this.ForceReCompose();
                            return;
                        }
                        double lastCopyTime = 0d;
                        // Copies the new region to each later frame step below the total duration.
                        // Current time 0, 0.5 s per frame and duration 2 give copies at 0.5, 1.0
                        // and 1.5. The appended copies have other times, so the outer loop does
                        // not match them again.
                        for (double frameTime = this.CurrentAveragedTime + this.SecondsPerFrame; frameTime < this.Timeline.TotalDuration; frameTime += this.SecondsPerFrame)
                        {
                            NewSolvavioEditControl.ObfuscationDetails frameCopy = (NewSolvavioEditControl.ObfuscationDetails)this.m_ObfuscationDetails[i].Clone();
                            // Rounding to 3 decimals removes the error that builds up from
                            // repeated adding, such as 0.30000000000000004.
                            double roundedTime = Math.Round(frameTime, 3);
                            frameCopy.time = roundedTime;
                            // The copies are unlocked, so the keyframe search in MouseMoveBlur
                            // treats them as frames to interpolate rather than as keyframes.
                            frameCopy.locked = false;
                            this.m_ObfuscationDetails.Add(frameCopy);
                            lastCopyTime = roundedTime;
                        }
                        // The region's end becomes the time of its last copy. If the loop added no
                        // copy, end and preciseEnd become 0.
                        NewSolvavioEditControl.ObfuscationEffectiveBounds updatedBounds = (NewSolvavioEditControl.ObfuscationEffectiveBounds)this.m_ObfuscationBounds[this.m_ObfuscationDetails[i].id].Clone();
                        updatedBounds.end = lastCopyTime;
                        updatedBounds.preciseEnd = lastCopyTime;
                        this.m_ObfuscationBounds[this.m_ObfuscationDetails[i].id] = updatedBounds;
                    }
                }
            }
            if (this.m_NumMovesSinceDown != 0)
            {
                // This runs while Capture is still true, so MouseMoveBlur takes its editing
                // branch. The flag value 57069u lets it run the keyframe interpolation.
                MouseMoveBlur(57069u, e.Location);
            }
            this.IsBlurVisible = true;
            this.ForceReCompose();
            // Capture and the drag flags are cleared only after the final move pass, because that
            // pass depends on both.
            Capture = false;
            this.m_bDragSizing = (this.m_bDragMoving = (this.m_bDragCreating = false));
            return;
        }

        private void DrawObfuscationBounds(Bitmap bmp, bool isFrameChange, Graphics gView)
        {
            Bitmap unblurredCopy = null;

            try
            {
                if (CurrentControlMode == NewSolvavioEditControl.ControlMode.DFace || this.IsBlurVisible)
                {
                    if (this.IsBlurVisible && gView == null)
                    {
                        if (bmp != null)
                        {
                            unblurredCopy = (Bitmap)bmp.Clone();
                        }
                        if (!this.DFaceIncludeArea)
                        {
                            bool anyRegionActive = false;
                            // A region is active when the current averaged time lies within its
                            // start and end, both ends included.
                            foreach (NewSolvavioEditControl.ObfuscationEffectiveBounds obfuscationEffectiveBounds in this.m_ObfuscationBounds.Values)
                            {
                                if (obfuscationEffectiveBounds.start <= CurrentAveragedTime && obfuscationEffectiveBounds.end >= CurrentAveragedTime)
                                {
                                    anyRegionActive = true;
                                    break;
                                }
                            }
                            if (anyRegionActive)
                            {
                                // The whole frame is pixelated as one rectangle with exclude off.
                                this.ApplyBlurToArea(unblurredCopy, bmp, new Rectangle(0, 0, this.m_FRAME_WIDTH, this.m_FRAME_HEIGHT), NewSolvavioEditControl.ObfuscationType.Rectangle, false);
                            }
                            else
                            {
                                // With no active region the frame is left unblurred and nothing is
                                // drawn. The finally block still disposes the copy.
                                return;
                            }
                        }
                    }
                    
                    bool selectedDrawn = false;
                    long firstId = -1L;
                    int firstIndex = -1;
                    Graphics gDrawMask = null;

                    if (bmp != null)
                    {
                        gDrawMask = Graphics.FromImage(bmp);
                    }

                    for (int i = 0; i < this.m_ObfuscationDetails.Count; i++)
                    {
                        if (m_ObfuscationDetails[i].time == CurrentAveragedTime)
                        {
                            // Only the selected region is drawn with the selected flag set.
                            if (this.m_ObfuscationDetails[i].id == this.m_selectedObfuscation)
                            {
                                DrawObfuscation(gDrawMask, bmp, unblurredCopy, CurrentAveragedTime, this.m_ObfuscationDetails[i], this.m_ObfuscationBounds[this.m_ObfuscationDetails[i].id], true, gView);
                                selectedDrawn = true;
                            }
                            else
                            {
                                DrawObfuscation(gDrawMask, bmp, unblurredCopy, CurrentAveragedTime, this.m_ObfuscationDetails[i], this.m_ObfuscationBounds[this.m_ObfuscationDetails[i].id], false, gView);
                            }
                            // The first region at the current time, in list order, is remembered
                            // as a fallback selection.
                            if (firstId == -1L)
                            {
                                firstId = this.m_ObfuscationDetails[i].id;
                                firstIndex = i;
                            }
                        }
                    }
                    if (isFrameChange)
                    {
                        if (selectedDrawn)
                        {
                            this.SelectedObfuscation = m_selectedObfuscation;
                        }
                        else
                        {
                            // If no region is drawn at this time, firstId stays -1, and that
                            // becomes the selection.
                            this.SelectedObfuscation = firstId;
                            if (firstId > -1L)
                            {
                                // The fallback region is drawn again with the selected flag, over
                                // its earlier drawing without it.
                                this.DrawObfuscation(gDrawMask, bmp, unblurredCopy, CurrentAveragedTime, this.m_ObfuscationDetails[firstIndex], this.m_ObfuscationBounds[this.m_selectedObfuscation], true, gView);
                                selectedDrawn = true;
                            }
                        }
                    }
                }
            }
            catch { }
            finally
            {
                // The unblurred copy is disposed on every path, including the early return.
                if (unblurredCopy != null)
                {
                    unblurredCopy.Dispose();
                }
            }
        }
    }
}
