using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections;
using System.Runtime.CompilerServices;

namespace LanleNo
{
    /// <summary>
    /// Keeps the kept parts of a clip as ranges in original seconds. Edited time is the titles,
    /// then the kept ranges joined end to end, then the credits.
    /// </summary>
    [Serializable]
    public class SolvavioTimeline
        : ICloneable
    {
        /// <summary>
        /// Public event that will be fired when the timeline is updated.
        /// </summary>
        public static event NewSolvavioEditControl.DoubleValueCallback OnLengthChanged;

        /// <summary>
        /// Key is a range start and Value its end, sorted by start. Keys are unique, and CutRange
        /// only ever shrinks or splits ranges, so they never overlap.
        /// </summary>
        private SortedList<double, double> ranges = new SortedList<double, double>();
        private double originalStart = 0.0;
        private double originalEnd = 0.0;

        // Caches for the first and last frame bitmaps as to not waste resources
        private double m_dCachedFirstFrameTime = Double.MinValue;
        /// <summary>
        /// Double.MinValue marks a cache that holds no frame yet.
        /// </summary>
        private Bitmap m_pCachedFirstFrame = null;
        private double m_dCachedLastFrameTime = Double.MinValue;
        private Bitmap m_pCachedLastFrame = null;

        // Cached duration
        private double m_dCachedDuration = -1;

        // Duration in seconds of titles (sneak-previews)
        private double m_dTitles = 0;
        /// <summary>
        /// Credits duration in seconds, added after the content.
        /// </summary>
        private double m_dCredits = 0;

        /// <summary>
        /// Default contructor
        /// Duration is zero.
        /// </summary>
        public SolvavioTimeline()
        {
            // Starts as a single zero-length range at 0.
            Initialize(0.0, 0.0);
        }

        //
        // Copy constructor
        //
        public SolvavioTimeline(SortedList<double, double> times, double start, double end)
        {
            this.originalStart = start;
            this.originalEnd = end;

            this.m_pCachedFirstFrame = null;
            this.m_pCachedLastFrame = null;
            this.m_dCachedFirstFrameTime = Double.MinValue;
            this.m_dCachedLastFrameTime = Double.MinValue;

            // The list is copied, so cuts on the copy leave the source unchanged. Frame caches
            // start empty and are fetched again in Update.
            this.ranges = new SortedList<double, double>(times);
            this.m_dCachedDuration = -1;

            // Titles and credits come from the current edit control, not from the copied timeline.
            // They stay 0 when no control exists.
            if (NewSolvavioEditControl.EditControlInstance != null)
            {
                TitlesDuration = NewSolvavioEditControl.EditControlInstance.GetStartTitleDuration();
                CreditsDuration = NewSolvavioEditControl.EditControlInstance.GetEndTitleDuration();
            }

            Update();
        }
        public SolvavioTimeline( SolvavioTimeline orig )
            : this( orig.ranges, orig.originalStart, orig.originalEnd )
        {
        }

        /// <summary>
        /// Create an initial timeline with a start and end.
        /// Duration is regarded as the end.
        /// </summary>
        /// <param name="start">Start time in seconds.</param>
        /// <param name="end">End time in seconds.</param>
        public void Initialize(double start, double end)
        {
            // Set the cached duration to something invalid to force a refresh
            this.m_dCachedDuration = -1;

            originalStart = start;
            originalEnd = end;
            this.m_pCachedFirstFrame = null;
            this.m_pCachedLastFrame = null;
            this.m_dCachedFirstFrameTime = Double.MinValue;
            this.m_dCachedLastFrameTime = Double.MinValue;

            // Cleared before Add, since SortedList.Add throws on a duplicate key.
            ranges.Clear();
            // The whole clip becomes one kept range.
            ranges.Add(start, end);
            if (NewSolvavioEditControl.EditControlInstance != null)
            {
                TitlesDuration = NewSolvavioEditControl.EditControlInstance.GetStartTitleDuration();
                CreditsDuration = NewSolvavioEditControl.EditControlInstance.GetEndTitleDuration();
            }
            Update();
        }

        /// <summary>
        /// Cuts a range out of the content timeline
        /// </summary>
        /// <param name="start">Start time in seconds.</param>
        /// <param name="end">End time in seconds.</param>
        /// <returns>Returns true if the cut was valid.</returns>
        public bool CutRange(double start, double end)
        {
            bool ret = false;
            try
            {
                List<double> itemsToBeRemoved = new List<double>();
                // A key of -1 means no leftover piece; the checks below test Key >= 0.
                KeyValuePair<double, double> newRangeStart = new KeyValuePair<double, double>(-1, -1);
                KeyValuePair<double, double> newRangeEnd = new KeyValuePair<double, double>(-1, -1);

                // Matching ranges are only collected here and removed afterwards, because a
                // SortedList cannot change during foreach. Ranges that only touch the cut are also
                // matched; they are removed and then re-added whole as a leftover piece. Example:
                // {0→100} cut 30..40 gives {0→30, 40→100}. Cutting that result again with 20..50
                // gives {0→20, 50→100}.
                foreach (KeyValuePair<double, double> range in ranges)
                {
                    // If there is an intersection, calculate it out
                    if (start <= range.Value && end >= range.Key)
                    {
                        // Add to our remove list since it is getting processed
                        itemsToBeRemoved.Add(range.Key);

                        // Split it off into a new interval at the end
                        if (start > range.Key && end < range.Value)
                        {
                            newRangeStart = new KeyValuePair<double, double>(range.Key, start);
                            newRangeEnd = new KeyValuePair<double, double>(end, range.Value);
                        }
                        // Trim the end back
                        else if (start <= range.Key && end <= range.Value)
                        {
                            // A range lying wholly inside the cut leaves no piece and is simply
                            // removed.
                            if (range.Value - end > 0.0)
                                newRangeEnd = new KeyValuePair<double, double>(end, range.Value);
                        }
                        // Trim the front off
                        else if (start > range.Key && end >= range.Value)
                        {
                            if (start - range.Key > 0.0)
                                newRangeStart = new KeyValuePair<double, double>(range.Key, start);
                        }
                    }
                }

                // Execute the remove list
                foreach (double value in itemsToBeRemoved)
                {
                    ranges.Remove(value);
                }
                // Add the new ranges now that the old ones have been removed
                if (newRangeStart.Key >= 0.0 && newRangeStart.Value - newRangeStart.Key > 0.04)
                    ranges.Add(newRangeStart.Key, newRangeStart.Value);
                if (newRangeEnd.Key >= 0.0 && newRangeEnd.Value - newRangeEnd.Key > 0.04)
                    ranges.Add(newRangeEnd.Key, newRangeEnd.Value);

                // true only when no exception occurred. The finally block recomputes and notifies
                // either way.
                ret = true;
            }
            catch
            {
            }
            finally
            {
                // Forced cached duration refresh, once the ranges have changed: a duration read
                // meanwhile (the refresh loop's thread) would otherwise be kept.
                this.m_dCachedDuration = -1;
                // Recalculate the duration
                Update();
            }
            return ret;
        }

        /// <summary>
        /// Check to see if a particular time is valid on the content timeline.
        /// </summary>
        /// <param name="time">Time in seconds.</param>
        /// <returns>Returns true if the time is valid.</returns>
        public bool IsTimeValid(double time)
        {
            foreach (KeyValuePair<double, double> range in ranges)
            {
                // Ranges are half-open, so the end instant of a range is not valid.
                if (time >= range.Key && time < range.Value)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Get the next valid time in seconds.
        /// </summary>
        /// <param name="time">Argument time in seconds.</param>
        /// <returns>Returns the next valid time in the content timeline.</returns>
        public double GetNextValidTime(double time)
        {
            // This will get the first non-cut segment
            foreach (KeyValuePair<double, double> range in ranges)
            {
                if (time >= range.Key && time < range.Value)
                {
                    return time;
                }
                // Because keys ascend, the first range starting after time is the nearest valid
                // start.
                if (range.Key > time)
                {
                    return range.Key;
                }
            }
            // Means time is past the last kept range.
            return -1; // Invalid
        }

        /// <summary>
        /// Given an offset in seconds this function determines the actual location in the timeline.
        /// </summary>
        /// <param name="start">Start of the timeline</param>
        /// <param name="offset">Offset from the start as the position on the timeline</param>
        /// <returns>Returns the time in the original timeline corresponding to the position.</returns>
        public double GetTimeForOffset(double start, double offset)
        {
            // Walks the kept ranges from start, using up offset. Example: with {0→30, 50→100},
            // start 0 and offset 40, the first range uses 30, and 10 remain in the second, giving
            // 60.
            KeyValuePair<double, double> lastKnown = new KeyValuePair<double, double>(-1, -1);
            double locOffset = offset;
            foreach (KeyValuePair<double, double> range in ranges)
            {
                if (start < range.Value)
                {
                    lastKnown = range;
                    double length = 0.0;
                    if (start >= range.Key)
                        length = range.Value - start;
                    else
                        length = range.Value - range.Key;

                    // Check to see if this is the right segment that we're looking for
                    if (length > locOffset)
                    {
                        return range.Key + locOffset;
                    }
                    locOffset -= length;
                }
            }

            // An offset equal to the total kept length maps to the end of the last range visited.
            if (locOffset == 0)
            {
                return lastKnown.Value;
            }

            // -1 means the offset runs past the kept content.
            return -1;
        }

        /// <summary>
        /// Get the offset from the timeline start.
        /// </summary>
        /// <param name="start">Start of the timeline.</param>
        /// <param name="end">Point in the timeline.</param>
        /// <returns>Length from start to end.</returns>
        public double GetOffsetFromTimes(double start, double end)
        {
            // The current cumulated offset
            double offset = 0.0;

            // This is the inverse of GetTimeForOffset. With {0→30, 50→100}, end 60 gives 30 + (60
            // - 50) = 40. An end past the last range returns the full kept length.
            foreach (KeyValuePair<double, double> range in ranges)
            {
                // Make sure there was the opportunity for the range to be intersected
                if (start < range.Value)
                {
                    // Make sure the end value was intersected
                    double length = 0.0;
                    if (start >= range.Key)
                        length = range.Value - start;
                    else
                        length = range.Value - range.Key;

                    if (end < range.Value)
                    {
                        // Calculate offset now and quit
                        return offset + Math.Max(0.0, end - range.Key);
                    }
                    offset += length;
                }
            }

            // Final offset
            return offset;
        }

        /// <summary>
        /// Resets the timeline to original one
        /// </summary>        
        public void Reset()
        {
            // Restores the single original range. Titles and credits are left unchanged.
            this.m_dCachedDuration = -1;
            ranges.Clear();
            ranges.Add(originalStart, originalEnd);
            Update();
        }

        /// <summary>
        /// Gets the total duration of the timeline.
        /// </summary>
        public double TotalDuration
        {
            get
            {
                // Example: 5 s titles, 80 s content and 10 s credits give 95 s.
                return TitlesDuration + ContentDuration + CreditsDuration;
            }
        }

        /// <summary>
        /// Gets the start time of the video in the current content timeline.
        /// </summary>
        public double Start
        {
            get
            {
                // Start of the first range
                if (ranges.Count > 0)
                {
                    return ranges.Keys[0];
                }
                // -1 when there are no ranges; the same applies to End.
                return -1;
            }
        }

        /// <summary>
        /// Gets the end time of the video in the current content timeline
        /// </summary>
        public double End
        {
            get
            {
                // End of the last range
                if (ranges.Count > 0)
                {
                    return ranges.Values[ranges.Count - 1];
                }
                return -1;
            }
        }

        /// <summary>
        /// Gets the content duration of the video.
        /// This excludes titles.
        /// </summary>
        public double ContentDuration
        {
            get
            {
                // Every method that changes ranges sets the cache to -1 first, so the sum is
                // recomputed here.
                if (m_dCachedDuration < 0)
                {
                    // Add the range of each separate range.
                    double val = 0;
                    foreach (KeyValuePair<double, double> range in ranges)
                    {
                        val += (range.Value - range.Key);
                    }
                    m_dCachedDuration = val;
                }
                return m_dCachedDuration;
            }
        }

        public double TitlesDuration
        {
            get
            {
                return m_dTitles;
            }
            set
            {
                m_dTitles = value;
                // Update raises OnLengthChanged, so listeners get the new TotalDuration.
                Update();
            }
        }

        public double CreditsDuration
        {
            get
            {
                return m_dCredits;
            }
            set
            {
                m_dCredits = value;
                Update();
            }
        }


        /// <summary>
        /// Gets the original duration of the sourced video.
        /// </summary>
        public double OriginalDuration
        {
            get
            {
                // Set only by the constructors and Initialize, and cuts never change it, so it
                // serves as the strip's fixed scale.
                return originalEnd - originalStart;
            }
        }

        /// <summary>
        /// Cached version of the first frame
        /// </summary>
        public Bitmap CachedFirstFrame
        {
            get
            {
                return m_pCachedFirstFrame;
            }
        }

        /// <summary>
        /// Cached version of the last frame
        /// </summary>
        public Bitmap CachedLastFrame
        {
            get
            {
                return m_pCachedLastFrame;
            }
        }

        /// <summary>
        /// This should be called to refresh the timeline and
        /// cache the necessary data.
        /// </summary>
        public void Update()
        {
            // Update the caches
            try
            {
                // Application.DoEvents handles pending UI messages between frame grabs, so event
                // handlers can run inside Update.
                if (NewSolvavioEditControl.EditControlInstance != null && NewSolvavioEditControl.EditControlInstance.FilePath != null)
                {
                    // Always cache the very first and last frame of the video, so that
                    // strokes can be drawn from one selected clip to the next.

                    Application.DoEvents();
                    double start = Start;
                    // A frame is fetched again only when none is cached or the boundary time has
                    // moved.
                    if (!(m_pCachedFirstFrame != null && start == m_dCachedFirstFrameTime))
                    {
                        m_dCachedFirstFrameTime = start;
                        m_pCachedFirstFrame = NewSolvavioEditControl.EditControlInstance.GetFrameAtTime(m_dCachedFirstFrameTime);
                    }

                    Application.DoEvents();
                    double end = End;
                    if (!(m_pCachedLastFrame != null && end == m_dCachedLastFrameTime))
                    {
                        m_dCachedLastFrameTime = end;
                        m_pCachedLastFrame = NewSolvavioEditControl.EditControlInstance.GetFrameAtTime(m_dCachedLastFrameTime);
                    }
                    Application.DoEvents();
                }

                // Notify any listers that the duration has changed.
                if (OnLengthChanged != null)
                    OnLengthChanged(TotalDuration);

            }
            catch
            {

            }
        }

        /// <summary>
        /// Converts a time from the content timeline that the edit control uses
        /// to the original clip timeline and vice-versa.
        /// </summary>
        /// <param name="time">Time to be converted in seconds.</param>
        /// <param name="mode">Mode that specifics if the time is being converted TO the original or FROM the original.</param>
        /// <returns>Returns the converted time.</returns>
        public double ConvertTime(double time, TimeConversion mode)
        {
            // Example: with 5 s titles, 80 s content and 10 s credits, virtual 25 s becomes offset
            // 20 s into the kept ranges. Times inside the titles or credits return -1.
            if (mode == TimeConversion.VirtualToReal)
            {
                double startOffset = TitlesDuration;
                if (time < startOffset)
                {
                    return -1;
                }
                if (time > (TotalDuration - CreditsDuration))
                {
                    return -1;
                }

                // Subtract startoffset from time
                double offset = time - startOffset;
                return GetTimeForOffset(Start, offset);
            }
            else
            {
                double offset = GetOffsetFromTimes(Start, time);
                // Titles come before the content in edited time, so their duration is added back.
                return offset + TitlesDuration;
            }
        }

        /// <summary>
        /// Clone function.
        /// </summary>
        /// <returns>Returns a copy of the timeline.</returns>
        public object Clone()
        {
            // Goes through the copy constructor, so the ranges are copied and the caches start
            // empty.
            return new SolvavioTimeline(this);
        }

        /// <summary>
        /// Renders the timeline into a graphics surface given the drawing rectangle.
        /// </summary>
        /// <param name="g">Graphics surface</param>
        /// <param name="r">The rectangle in the graphics surface that it can be drawn in.</param>
        public void DrawTimeline(Graphics g, Rectangle r)
        {
            try
            {
                // bgColor
                g.Clear(Color.DarkGray);
                // Calculate a drawing area
                r.Inflate(-2, -2);

                // Given a 'range'
                Brush cutBrush = new SolidBrush(Color.FromArgb(176, 33, 0));
                // The whole strip is painted in the cut colour first, and the kept ranges are
                // painted green over it.
                g.FillRectangle(cutBrush, r);

                // Calculate number of pixels per second
                double pixelsPerSecond = (double)r.Width / (originalEnd - originalStart);

                // Clip ranges to current timeline
                foreach (KeyValuePair<double, double> range in ranges)
                {
                    // Example: a 196-pixel area for 98 s gives 2 px/s, so range 10→30 becomes x =
                    // r.Left + 20 with a width of 40.
                    int left = (int)Math.Round((range.Key - originalStart) * pixelsPerSecond);
                    int right = (int)Math.Round((range.Value - originalStart) * pixelsPerSecond);

                    Rectangle drawRect = new Rectangle(r.Left + left, r.Top, right - left, r.Height);

                    Brush region = new SolidBrush(Color.FromArgb(124, 235, 124));
                    g.FillRectangle(region, drawRect);
                }
            }
            catch
            {
            }
        }
    }
}
