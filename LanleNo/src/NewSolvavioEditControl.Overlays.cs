using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using MediaCore;
using Solvavio.Interfaces;

namespace LanleNo
{
	/// <summary>
	/// Overlays and transitions, the trial logo switch, stabilisation, and saving and restoring
	/// the edit.
	/// </summary>
	public partial class NewSolvavioEditControl : UserControl
	{
		#region Overlays

		/// <summary>
		/// Titles, captions, subtitles and credits by id. Times are edited (virtual) seconds.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public SortedList<int, Overlay> Overlays
		{
			get { return m_overlays; }
		}

		public Overlay GetOverlay(int id)
		{
			Overlay o;
			return m_overlays.TryGetValue(id, out o) ? o : null;
		}

		/// <summary>
		/// Adds a copy of an overlay, or replaces the one with its id; an overlay without an id
		/// (negative) is given the next free one, which is written back to it. An overlay with no
		/// appearance, and a caption whose time overlaps another caption's, are refused. Titles and
		/// credits change the timeline's length.
		/// </summary>
		public bool AddOverlay(Overlay o, bool recompose)
		{
			if (o == null || o.appearances == null || o.appearances.Count == 0)
				return false;
			double first, last;
			if (o.GetExtentOfAppearance(out first, out last) < 0)
				return false;
			lock (this)
			{
				foreach (Overlay other in m_overlays.Values)
				{
					double otherFirst, otherLast;
					if (o.subType == OverlaySubType.Caption && other.subType == OverlaySubType.Caption && other.id != o.id
						&& other.GetExtentOfAppearance(out otherFirst, out otherLast) >= 0 && first < otherLast && otherFirst < last)
						return false;
				}
				if (o.id < 0)
					o.id = m_overlays.Count == 0 ? 0 : m_overlays.Keys[m_overlays.Count - 1] + 1;
				m_overlays[o.id] = (Overlay)o.Clone();
				UpdateTitleLengths();
			}
			if (recompose)
				ForceReCompose();
			return true;
		}

		public bool DeleteOverlay(int id, bool recompose)
		{
			bool removed;
			lock (this)
			{
				removed = m_overlays.Remove(id);
				UpdateTitleLengths();
			}
			if (recompose)
				ForceReCompose();
			return removed;
		}

		/// <summary>
		/// Moves an overlay one place earlier (up) or later among those of its kind, by swapping
		/// the times of the two; false when it is already first or last.
		/// </summary>
		public bool SwapOverlay(int id, bool up)
		{
			lock (this)
			{
				Overlay o = GetOverlay(id);
				if (o == null)
					return false;
				List<Overlay> same = new List<Overlay>();
				foreach (Overlay x in m_overlays.Values)
					if (x.subType == o.subType)
						same.Add(x);
				same.Sort(delegate(Overlay a, Overlay b2) { return StartOf(a).CompareTo(StartOf(b2)); });
				int idx = same.IndexOf(o);
				int other = up ? idx - 1 : idx + 1;
				if (other < 0 || other >= same.Count)
					return false;
				Overlay early = same[Math.Min(idx, other)], late = same[Math.Max(idx, other)];
				double s = StartOf(early);
				double lateLength = LengthOf(late);
				ShiftOverlay(late, s - StartOf(late));
				ShiftOverlay(early, s + lateLength - StartOf(early));
				UpdateTitleLengths();
			}
			ForceReCompose();
			return true;
		}

		private static double StartOf(Overlay o)
		{
			double first, last;
			o.GetExtentOfAppearance(out first, out last);
			return first;
		}

		private static double LengthOf(Overlay o)
		{
			double first, last;
			return Math.Max(0.0, o.GetExtentOfAppearance(out first, out last));
		}

		private static void ShiftOverlay(Overlay o, double delta)
		{
			foreach (Appearance app in o.appearances)
			{
				if (app.startState != null) app.startState.timeIndex += delta;
				if (app.endState != null) app.endState.timeIndex += delta;
			}
		}

		/// <summary>
		/// Plays an overlay's span from its start and pauses at its end, back at its start. It
		/// starts after the current message, so that a list's selection handler that seeks to the
		/// item's start within the same call does not stop it.
		/// </summary>
		public void PreviewOverlay(Overlay o)
		{
			if (o == null)
				return;
			double first, last;
			if (o.GetExtentOfAppearance(out first, out last) < 0)
				return;
			if (o.subType == OverlaySubType.EndCredit)
			{
				double shift = (Timeline.TotalDuration - GetEndTitleDuration()) - CreditsOrigin();
				first += shift;
				last += shift;
			}
			BeginInvoke(new MethodInvoker(delegate
			{
				Pause();
				CurrentTime = first;
				m_dPreviewPlaybackEnd = Math.Min(last, Timeline.TotalDuration);
				m_dPreviewPlaybackStart = first;
				Play(false);
				m_status = MediaPlayer.MediaStatus.Preview;
				if (MediaStatusChanged != null)
					MediaStatusChanged(MediaPlayer.MediaStatus.Preview);
			}));
		}

		/// <summary>
		/// Copies of the overlays of one kind, by id.
		/// </summary>
		public SortedList<int, Overlay> GetOverlaysOfType(OverlaySubType type)
		{
			SortedList<int, Overlay> list = new SortedList<int, Overlay>();
			lock (this)
			{
				foreach (KeyValuePair<int, Overlay> kvp in m_overlays)
					if (kvp.Value.subType == type)
						list.Add(kvp.Key, (Overlay)kvp.Value.Clone());
			}
			return list;
		}

		public void ClearOverlaysOfType(OverlaySubType type)
		{
			lock (this)
			{
				foreach (int id in new List<int>(m_overlays.Keys))
					if (m_overlays[id].subType == type)
						m_overlays.Remove(id);
				UpdateTitleLengths();
			}
			ForceReCompose();
		}

		public void ClearOverlays()
		{
			lock (this)
			{
				m_overlays.Clear();
				UpdateTitleLengths();
			}
			ForceReCompose();
		}

		/// <summary>
		/// Clears the overlays, logo, link and transitions; with resetTimeline the cuts are undone
		/// as well.
		/// </summary>
		public void ClearAll(bool resetTimeline)
		{
			lock (this)
			{
				m_overlays.Clear();
				m_logo = null;
				m_url = null;
				m_startTransition = new TransitionProperties();
				m_endTransition = new TransitionProperties();
				UpdateTitleLengths();
				if (resetTimeline && Timeline != null)
				{
					Timeline.Reset();
					if (i != null)
						i(this, EventArgs.Empty);
				}
			}
			ForceReCompose();
		}

		/// <summary>
		/// Length of the opening titles: the latest end of a title.
		/// </summary>
		public double GetStartTitleDuration()
		{
			double end = 0.0;
			foreach (Overlay o in m_overlays.Values)
			{
				if (o.subType == OverlaySubType.StartTitle)
				{
					double first, last;
					if (o.GetExtentOfAppearance(out first, out last) >= 0)
						end = Math.Max(end, last);
				}
			}
			return end;
		}

		/// <summary>
		/// Length of the closing credits, from the first credit's start to the last one's end.
		/// </summary>
		public double GetEndTitleDuration()
		{
			double start = double.MaxValue, end = double.MinValue;
			foreach (Overlay o in m_overlays.Values)
			{
				if (o.subType == OverlaySubType.EndCredit)
				{
					double first, last;
					if (o.GetExtentOfAppearance(out first, out last) >= 0)
					{
						start = Math.Min(start, first);
						end = Math.Max(end, last);
					}
				}
			}
			return end > start ? end - start : 0.0;
		}

		private void UpdateTitleLengths()
		{
			if (m_timeline == null)
				return;
			double titles = GetStartTitleDuration(), credits = GetEndTitleDuration();
			if (m_timeline.TitlesDuration != titles)
				m_timeline.TitlesDuration = titles;
			if (m_timeline.CreditsDuration != credits)
				m_timeline.CreditsDuration = credits;
		}

		#endregion

		#region Transitions

		/// <summary>
		/// How the titles pass to the video: a fade up from black over Duration seconds, a cut, or
		/// the titles over the video's frozen first frame.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public TransitionProperties StartTransition
		{
			get { return m_startTransition; }
			set { m_startTransition = value; ForceReCompose(); }
		}

		/// <summary>
		/// How the video passes to the credits: a fade down to black, a cut, or the credits over
		/// the video's frozen last frame.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public TransitionProperties EndTransition
		{
			get { return m_endTransition; }
			set { m_endTransition = value; ForceReCompose(); }
		}

		#endregion

		#region Trial logo

		/// <summary>
		/// Draws the trial logo on exports even when the product is bought (set from the start's
		/// ForceLogo).
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool ForceTubeWizLogo
		{
			get { return m_bForceTubeWizLogo; }
			set { m_bForceTubeWizLogo = value; }
		}

		/// <summary>
		/// Whether the product is bought: the licence manager's status is Full. No manager, or a
		/// manager that fails, counts as not bought.
		/// </summary>
		private bool SafeGetIsTubeWizLicensed()
		{
			try
			{
				ILicenseManager lm = ObjectBroker.LicenseManager;
				return lm != null && lm.ProductStatus == ProductStatus.Full;
			}
			catch (Exception)
			{
				return false;
			}
		}

		#endregion

		#region Stabilisation

		/// <summary>
		/// Offsets of the reference area per averaged time (a copy).
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public SortedList<double, Point> StabilizationOffsets
		{
			get { return new SortedList<double, Point>(offsets); }
			set
			{
				offsets.Clear();
				if (value != null)
					foreach (KeyValuePair<double, Point> kvp in value)
						offsets.Add(kvp.Key, kvp.Value);
				ForceReCompose();
			}
		}

		/// <summary>
		/// Finished anti-shake sections as {start, end} in averaged time (a copy).
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public List<double[]> StabilizationLimits
		{
			get { return new List<double[]>(m_stabLimits); }
			set
			{
				m_stabLimits.Clear();
				if (value != null)
					m_stabLimits.AddRange(value);
			}
		}

		/// <summary>
		/// Time the reference area was drawn at; -1 when none is drawn.
		/// </summary>
		public double StabilizationStartTime
		{
			get { return m_stabStartTime; }
			set
			{
				if (m_stabStartTime != value)
				{
					m_stabStartTime = value;
					if (StabilizationStartTimeChanged != null)
						StabilizationStartTimeChanged(this, EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// The area (target space) followed from frame to frame.
		/// </summary>
		public Rectangle StabilizationReference
		{
			get { return m_stabReference; }
			set { m_stabReference = value; RequestRepaint(); }
		}

		public void ClearStabilization()
		{
			offsets.Clear();
			m_stabLimits.Clear();
			StabilizationReference = Rectangle.Empty;
			StabilizationStartTime = -1;
			ForceReCompose();
		}

		/// <summary>
		/// Closes the section being stabilised: the first and last offset times become a limit
		/// (StabilizeClip closes each section it follows itself).
		/// </summary>
		public void FinalizeAntiShakeSection()
		{
			if (offsets.Count > 0)
				m_stabLimits.Add(new double[] { offsets.Keys[0], offsets.Keys[offsets.Count - 1] });
		}

		/// <summary>
		/// Follows the reference area from start to end (virtual seconds) on the worker: each
		/// frame's offset from where the area was drawn is stored, and the span followed becomes a
		/// section in StabilizationLimits. The result is false when the area is lost, true
		/// otherwise.
		/// </summary>
		public void StabilizeClip(BackgroundWorker stabilizeWorker, double start, double end)
		{
			stabilizeHandler = new DoWorkEventHandler(DoStabilize);
			stabilizeWorker.DoWork += stabilizeHandler;
			stabilizeWorker.RunWorkerAsync(new double[] { start, end });
		}

		private void DoStabilize(object sender, DoWorkEventArgs e)
		{
			BackgroundWorker w = (BackgroundWorker)sender;
			e.Result = false;
			SequentialFrameGrabber sg = null;
			processingNewFrame = true;
			try
			{
				Pause();
				double[] range = (double[])e.Argument;
				double from = m_stabStartTime >= 0 ? m_stabStartTime : range[0];
				double to = range[1] > from ? range[1] : Timeline.TotalDuration;
				Rectangle reference = ConstrainRect(m_stabReference);
				if (player == null || reference.Width < 4 || reference.Height < 4)
					return;

				Rgb24 patch = null;
				Rectangle location = reference;
				bool lost = false;
				double first = -1, last = -1;
				System.Threading.AutoResetEvent arrived = new System.Threading.AutoResetEvent(false);
				byte[] data = null;
				double frameTime = 0;
				sg = new SequentialFrameGrabber(player.FileName, SequentialFrameGrabber.GrabberType.VideoGrab, true);
				sg.OnNewFrame += delegate(SequentialFrameGrabber.BufferType type, double secs, byte[] buf)
				{
					if (type == SequentialFrameGrabber.BufferType.VideoSample)
					{
						data = buf;
						frameTime = secs;
						arrived.Set();
					}
					return 0;
				};
				sg.StartGrab(Math.Max(0, Timeline.ConvertTime(from, TimeConversion.VirtualToReal)));
				while (!w.CancellationPending && arrived.WaitOne(5000, false))
				{
					double virt = Timeline.ConvertTime(frameTime, TimeConversion.RealToVirtual);
					if (virt > to)
						break;
					Bitmap bmp = ResizeForPAR(data);
					if (bmp != null && Timeline.IsTimeValid(frameTime))
					{
						using (Bitmap fixedBmp = ApplyOrientationFix(bmp, TargetSize))
						{
							Rgb24 img = Rgb24.FromBitmap(fixedBmp);
							if (patch == null)
								patch = img.Clip(reference);
							else
							{
								RectangleF found = FindClosestMatch(img, patch, location, 8, 50D);
								if (found == RectangleF.Empty)
								{
									lost = true;
									break;
								}
								location = new Rectangle((int)found.X, (int)found.Y, (int)found.Width, (int)found.Height);
							}
						}
						lock (this)
						{
							last = ToAveragedTime(virt);
							if (first < 0)
								first = last;
							offsets[last] = new Point(location.X - reference.X, location.Y - reference.Y);
						}
						if (to > from)
							w.ReportProgress((int)Math.Max(0, Math.Min(100, (virt - from) / (to - from) * 100)));
					}
					sg.RequestNextVideoFrame();
				}
				// what was followed (up to a loss or a stop) is a finished section
				if (first >= 0)
					m_stabLimits.Add(new double[] { first, last });
				if (w.CancellationPending)
					e.Cancel = true;
				e.Result = !lost;
			}
			catch (Exception)
			{
				e.Result = false;
			}
			finally
			{
				if (sg != null)
				{
					sg.StopGrab();
					sg.Release();
				}
				processingNewFrame = false;
				w.DoWork -= stabilizeHandler;
				ForceReCompose();
			}
		}

		private void MouseDownStabilize(object sender, MouseEventArgs e)
		{
			if (!Enabled || m_bPlaying || e.Button != MouseButtons.Left || !DrawRectangle.Contains(e.Location))
				return;
			Capture = true;
			m_bStabDragging = true;
			m_stabDragStart = AdaptPoint(e.Location, DrawRectangle, new Rectangle(Point.Empty, TargetSize));
			StabilizationReference = new Rectangle(m_stabDragStart, Size.Empty);
		}

		private void MouseMoveStabilize(uint nFlags, Point point)
		{
			if (!m_bStabDragging)
				return;
			Point p = AdaptPoint(point, DrawRectangle, new Rectangle(Point.Empty, TargetSize));
			Rectangle r = Rectangle.FromLTRB(Math.Min(p.X, m_stabDragStart.X), Math.Min(p.Y, m_stabDragStart.Y),
				Math.Max(p.X, m_stabDragStart.X), Math.Max(p.Y, m_stabDragStart.Y));
			StabilizationReference = ConstrainRect(r);
		}

		private void MouseUpStabilize(object sender, MouseEventArgs e)
		{
			if (!m_bStabDragging)
				return;
			MouseMoveStabilize(0, e.Location);
			m_bStabDragging = false;
			Capture = false;
			if (m_stabReference.Width >= 4 && m_stabReference.Height >= 4)
				StabilizationStartTime = CurrentAveragedTime;
			else
			{
				StabilizationReference = Rectangle.Empty;
				StabilizationStartTime = -1;
			}
		}

		#endregion

		#region Saved state

		/// <summary>
		/// Writes everything needed to restore the edit into vars (values the wizard saves with a
		/// BinaryFormatter).
		/// </summary>
		public void Serialize(IDictionary vars)
		{
			lock (this)
			{
				vars["EditFilePath"] = m_sFilePath;
				vars["EditTimeline"] = Timeline != null ? Timeline.Clone() : null;
				vars["EditOverlays"] = GetAllOverlays();
				vars["EditLogo"] = m_logo != null ? m_logo.Clone() : null;
				vars["EditUrl"] = m_url != null ? m_url.Clone() : null;
				vars["EditStartTransition"] = m_startTransition;
				vars["EditEndTransition"] = m_endTransition;
				vars["EditOrientation"] = m_orientationFix;
				vars["EditStretch"] = m_stretchToFit;
				vars["EditOutputSize"] = m_OUTPUT_SIZE;
				vars["EditReplacementAudio"] = m_repAudFile;
				vars["EditExcludeAudio"] = m_bExcludeAudio;
				vars["DFaceDefinitions"] = Obfuscations;
				vars["DFaceBounds"] = ObfuscationBounds;
				vars["DFaceImages"] = ObfuscationImages;
				vars["DFaceIncludeMode"] = m_includeAreas;
				vars["DFaceBlurStrength"] = blurFactor;
				vars["Stabilization"] = StabilizationOffsets;
				vars["StabilizationLimits"] = StabilizationLimits;
				vars["StabilizationReference"] = m_stabReference;
				vars["StabilizationStartTime"] = m_stabStartTime;
			}
		}

		private SortedList<int, Overlay> GetAllOverlays()
		{
			SortedList<int, Overlay> list = new SortedList<int, Overlay>();
			foreach (KeyValuePair<int, Overlay> kvp in m_overlays)
				list.Add(kvp.Key, (Overlay)kvp.Value.Clone());
			return list;
		}

		/// <summary>
		/// Restores an edit written by Serialize: reopens its file (or its slideshow), then puts
		/// back its timeline, overlays, transitions, picture settings, audio, blur and
		/// stabilisation. Keys that are missing leave that part as it is.
		/// </summary>
		public void DeSerialize(IDictionary vars)
		{
			Pause();
			string path = vars.Contains("EditFilePath") ? (string)vars["EditFilePath"] : null;
			SolvavioTimeline timeline = vars["EditTimeline"] as SolvavioTimeline;

			ClearAll(false);
			ClearObfuscations();
			ClearStabilization();
			if (path != null)
			{
				if (ImportFile(path, true) != FileLoadResult.Success)
					return;
			}
			else
			{
				CloseSource();
				TargetSize = new Size(640, 480);
				m_OUTPUT_SIZE = new Size(640, 480);
			}

			lock (this)
			{
				SortedList<int, Overlay> overlays = vars["EditOverlays"] as SortedList<int, Overlay>;
				if (overlays != null)
					foreach (KeyValuePair<int, Overlay> kvp in overlays)
						m_overlays[kvp.Key] = (Overlay)kvp.Value.Clone();
				if (timeline != null)
					Timeline = (SolvavioTimeline)timeline.Clone();
				UpdateTitleLengths();

				if (vars["EditLogo"] is Overlay) m_logo = (Overlay)((Overlay)vars["EditLogo"]).Clone();
				if (vars["EditUrl"] is Overlay) Url = (Overlay)((Overlay)vars["EditUrl"]).Clone();
				if (vars["EditStartTransition"] is TransitionProperties) m_startTransition = (TransitionProperties)vars["EditStartTransition"];
				if (vars["EditEndTransition"] is TransitionProperties) m_endTransition = (TransitionProperties)vars["EditEndTransition"];
				if (vars["EditOrientation"] is RotateFlipType) OrientationFix = (RotateFlipType)vars["EditOrientation"];
				if (vars["EditStretch"] is bool) StretchToFit = (bool)vars["EditStretch"];
				if (vars["EditOutputSize"] is Size) OutputSize = (Size)vars["EditOutputSize"];
				if (vars["EditExcludeAudio"] is bool) ExcludeAudio = (bool)vars["EditExcludeAudio"];
				if (vars.Contains("EditReplacementAudio")) ReplacementAudioFile = (string)vars["EditReplacementAudio"];

				if (vars["DFaceImages"] is List<Image>) ObfuscationImages = (List<Image>)vars["DFaceImages"];
				if (vars["DFaceDefinitions"] is List<ObfuscationDetails>) Obfuscations = (List<ObfuscationDetails>)vars["DFaceDefinitions"];
				if (vars["DFaceBounds"] is SortedList<long, ObfuscationEffectiveBounds>) ObfuscationBounds = (SortedList<long, ObfuscationEffectiveBounds>)vars["DFaceBounds"];
				if (vars["DFaceIncludeMode"] is bool) m_includeAreas = (bool)vars["DFaceIncludeMode"];
				if (vars["DFaceBlurStrength"] is int) blurFactor = (int)vars["DFaceBlurStrength"];
				if (m_ObfuscationBounds.Count > 0) m_bBlurVisible = true;

				if (vars["Stabilization"] is SortedList<double, Point>) StabilizationOffsets = (SortedList<double, Point>)vars["Stabilization"];
				if (vars["StabilizationLimits"] is List<double[]>) StabilizationLimits = (List<double[]>)vars["StabilizationLimits"];
				if (vars["StabilizationReference"] is Rectangle) m_stabReference = (Rectangle)vars["StabilizationReference"];
				if (vars["StabilizationStartTime"] is double) StabilizationStartTime = (double)vars["StabilizationStartTime"];
			}
			CurrentTime = 0.0;
		}

		#endregion
	}
}
