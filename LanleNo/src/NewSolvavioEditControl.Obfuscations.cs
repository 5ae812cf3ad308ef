using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Imaging;
using MediaCore;
using MediaCore.MediaViewer;
using Braderio.Core.Application.Licensing;
using Braderio.Core.Application.Outcomes.API;
using Braderio.UIControlsBase.General;
using Braderio.Core.Application.Configuration;
using Braderio.UIControlsBase;
using Braderio.UIBase;
using MIVEVIA.Core;

namespace LanleNo
{	
	public partial class NewSolvavioEditControl : UserControl
	{

		private void DrawObfuscation(Graphics g, Bitmap bmp, Bitmap source, double time, ObfuscationDetails ob, ObfuscationEffectiveBounds prop, bool selected, Graphics gView) {
			Color gridCol = Color.Gray ;

			if (gView != null) {
				if (this.Enabled) {
					Rectangle viewRect = this.AdaptRectangle(ob.rect, new Rectangle(Point.Empty, TargetSize), this.DrawRectangle) ;
					if (selected) {
						gridCol = Color.Yellow ;
						if (Math.Abs(time - prop.start) < SecondsPerFrame) {
							gridCol = Color.Green ;
						} else if (Math.Abs(time - prop.end) < SecondsPerFrame) {
							gridCol = Color.Red ;
						}
					}
					gView.DrawRectangle(new Pen(gridCol), viewRect) ;
					if (CurrentControlMode == ControlMode.DFace) {
						// The id is drawn twice, dark gray one pixel down and right and then in
						// the outline colour, to give it a drop shadow.
						Point idLocation = viewRect.Location ;
						idLocation.Offset(1, 1) ;
						gView.DrawString(ob.id.ToString() + '.', new Font("Arial", 10.0F, FontStyle.Bold), Brushes.DarkGray, idLocation) ;
						gView.DrawString(ob.id.ToString() + '.', new Font("Arial", 10.0F, FontStyle.Bold), new SolidBrush(gridCol), viewRect.Location) ;
					}
				}
			} else {
				// The rectangle is moved in by one pixel from the top-left and shrunk by one. For
				// example, (10,10,50,40) becomes (11,11,49,39), so the effect stays inside the
				// outline.
				Rectangle frameRect = this.AdaptRectangle(ob.rect, TargetSize, new Size(m_FRAME_WIDTH, m_FRAME_HEIGHT)) ;
				if (this.IsBlurVisible && ob.visible) {
					frameRect.X += 1 ;
					frameRect.Y += 1 ;
					frameRect.Width -= 1 ;
					frameRect.Height -= 1 ;
					if (ob.shape != ObfuscationType.Image) {
						// DFaceIncludeArea is passed inverted as the last argument.
						this.ApplyBlurToArea(source, bmp, frameRect, ob.shape, !this.m_includeAreas) ;
					} else {
						int index = ob.associatedImageIndex ;
						// An overlay whose image index falls outside m_images is skipped, so
						// nothing is drawn.
						if (index < this.m_images.Count && index >= 0) {
							g.DrawImage(this.m_images[index], frameRect) ;
						}
					}
				}
			}				 
		}	
		
		public ObfuscationType DFaceType {
			get {
				return this.m_typeForNewObfuscations ;				
			}
			set {
				this.m_typeForNewObfuscations = value ;
			}
		}

		/// <summary>
		/// Setting this redraws at once, because it changes how ApplyBlurToArea treats each area.
		/// </summary>
		public bool DFaceIncludeArea {
			get { 
				return this.m_includeAreas ;
			}						
			set {
				this.m_includeAreas = value ;
				this.ForceReCompose() ;
			}
		}

		public void SetCurrentSelectionVisible(bool state, bool forSubsequent) {
			this.EditObfuscationVisible(m_selectedObfuscation, CurrentTime, state) ;
			if (forSubsequent) {
				for (int i = 0 ; i < m_ObfuscationDetails.Count ; ++i) {
					if ( m_ObfuscationDetails[i].id == m_selectedObfuscation && 
						m_ObfuscationDetails[i].time > this.CurrentTime) {
						ObfuscationDetails d = (ObfuscationDetails)m_ObfuscationDetails[i].Clone() ;
						d.visible = state ;
						m_ObfuscationDetails[i] = d ;
					}
				}
			}
		}

		public void SetCurrentSelectionEndPoint() {
			for (int i = m_ObfuscationDetails.Count - 1 ; i >= 0 ; --i) {
				if ( m_ObfuscationDetails[i].id == m_selectedObfuscation && 
					m_ObfuscationDetails[i].time > this.CurrentAveragedTime) {
					m_ObfuscationDetails.RemoveAt(i) ;
				}
			}

			ObfuscationEffectiveBounds bounds = (ObfuscationEffectiveBounds)m_ObfuscationBounds[m_selectedObfuscation].Clone() ;
			bounds.end = this.CurrentAveragedTime ;
			bounds.preciseEnd = this.CurrentTime ;
			m_ObfuscationBounds[m_selectedObfuscation] = bounds ;

			this.ForceReCompose() ;
		}

		/// <summary>
		/// A time of -1 changes every keyframe of the id. Any other value changes only the keyframe
		/// at CurrentAveragedTime, whatever number was passed.
		/// </summary>
		public void EditObfuscationVisible(long ObfuscationID, double time, bool visible) {
			for (int i = 0 ; i < m_ObfuscationDetails.Count ; ++i) {
				if ( m_ObfuscationDetails[i].id == ObfuscationID &&
					(time == -1 || m_ObfuscationDetails[i].time == this.CurrentAveragedTime)) {
					ObfuscationDetails d = (ObfuscationDetails)m_ObfuscationDetails[i].Clone() ;
					d.visible = visible ;
					m_ObfuscationDetails[i] = d ;
				}
			}
			this.ForceReCompose() ;
		}

		public bool IsTracking {
			get {
				return this.m_bTracking ;
			}
		}

		public bool IsSelectionVisible {
			get {
				return this.IsObfuscationVisible(this.SelectedObfuscation, this.CurrentTime) ;
			}
		}
		
		/// <summary>
		/// Keyframes are matched on exact double equality with CurrentAveragedTime, not on the time
		/// argument. With no keyframe at that instant the result is false.
		/// </summary>
		public bool IsObfuscationVisible(long ObfuscationID, double time) {
			for (int i = 0 ; i < m_ObfuscationDetails.Count ; ++i) {
				if ( m_ObfuscationDetails[i].id == ObfuscationID && 
					m_ObfuscationDetails[i].time == this.CurrentAveragedTime) {
						return m_ObfuscationDetails[i].visible ;
				}
			}
			return false ;
		}

		public event EventHandler SelectedObfuscationChanged ;

		[Browsable(false)]
		public long SelectedObfuscation {
			get {
				return m_selectedObfuscation ;
			}
			set {
				if (m_selectedObfuscation != value) {
					m_selectedObfuscation = value ;
					if (this.SelectedObfuscationChanged != null) {
						this.SelectedObfuscationChanged(this, new EventArgs()) ;
					}
				}
			}
		}
		
		/// <summary>
		/// Removes the id's bounds and every keyframe it owns, then drops each overlay image those
		/// keyframes used once nothing else refers to it. It returns true in every case, even when
		/// the id did not exist.
		/// </summary>
		public bool DeleteObfuscation(long ObfuscationID) {
			int i = 0 ;
			if (ObfuscationID == m_selectedObfuscation) {
				this.SelectedObfuscation = -1 ;
			}
			List<int> toDel = new List<int>() ;
			if (m_ObfuscationBounds.ContainsKey(ObfuscationID)) {
				m_ObfuscationBounds.Remove(ObfuscationID) ;
			}
			List<int> imageRefs = new List<int>() ;
			
			for (i = 0; i < m_ObfuscationDetails.Count ; ++i) {
				if (m_ObfuscationDetails[i].id == ObfuscationID) {
					if (m_ObfuscationDetails[i].shape == ObfuscationType.Image) {
						if (!imageRefs.Contains(m_ObfuscationDetails[i].associatedImageIndex)) imageRefs.Add(m_ObfuscationDetails[i].associatedImageIndex) ;
					}
					toDel.Add(i) ;
				}				
			}

			// Need to do that going down, not up (up would shift in-list positions)
			for (i = toDel.Count - 1 ; i >= 0 ; --i) {
				m_ObfuscationDetails.RemoveAt(toDel[i]) ;
				toDel.Add(i) ;
			}
			toDel.Clear() ;
			// Images are released in the reverse of the order they were found. Each removal in
			// DeleteImageFromListIfUnused moves later image indexes down by one.
			imageRefs.Reverse() ;
			foreach (int index in imageRefs) {
				this.DeleteImageFromListIfUnused(index) ;
			}
			this.ForceReCompose() ;
			return true ;
		}

		public void DeleteCurrentSelection() {
			if (m_selectedObfuscation > -1) {
				this.DeleteObfuscation(m_selectedObfuscation) ;
			}
		}
		/// <summary>
		/// Updates the id's keyframe at CurrentAveragedTime, or all of its keyframes when time is
		/// -1. Coordinates of -1 for all four values leave the rectangle alone. With justRectangle,
		/// shape, lock and visibility are left unchanged.
		/// </summary>
		private bool EditObfuscation(long ObfuscationID, double time, short x, short y, short width, short height, ObfuscationType shape, bool locked, bool visible, bool justRectangle) {
			ObfuscationDetails od = null ;
			for (int i = 0 ; i < m_ObfuscationDetails.Count ; ++i) {
				if ( m_ObfuscationDetails[i].id == ObfuscationID &&
					(time == -1 || m_ObfuscationDetails[i].time == this.CurrentAveragedTime)) {
                    od = (ObfuscationDetails)m_ObfuscationDetails[i].Clone();

					if (!justRectangle) {
						od.visible = visible ? true : false ;
						od.shape = shape ;
						od.locked = locked ? true : false ;
					}
					m_ObfuscationDetails[i] = od ;
					if (x != -1 || y != -1 || width != -1 || height != -1) {
						od.rect = new Rectangle(x, y, width, height) ;
						m_ObfuscationDetails[i] = od ;
						// When a locked keyframe gets a new rectangle, the keyframes between the
						// latest earlier locked keyframe and this time are re-placed. ScaleRect
						// works from that earlier rectangle at its time and the old rectangle at
						// m_currentTime, evaluated at each keyframe's own time.
						if (locked && time >= 0) {
							// find the latest locked keyframe before time
							ObfuscationDetails newLocked = new ObfuscationDetails() ;
							newLocked.time = -1 ;
							for (int j = 0 ; j < m_ObfuscationDetails.Count ; ++j) {
								if (m_ObfuscationDetails[j].id == ObfuscationID && m_ObfuscationDetails[j].time < time) {
									if (m_ObfuscationDetails[j].locked) {
										if (m_ObfuscationDetails[j].time > newLocked.time) newLocked = (ObfuscationDetails)m_ObfuscationDetails[j].Clone() ;
									}
								}
							}
							
							if (newLocked.time >= -1) {
								// no earlier lock found: interpolate from the start
								newLocked.time = Math.Max(newLocked.time, 0) ;

								Rectangle initialNewLoc = newLocked.rect ;
								Rectangle initialOldRect = m_ObfuscationDetails[i].rect ;

								// Times are turned into DateTime offsets from DateTime.MinValue
								// because that is the form ScaleRect takes.
								DateTime refTime = DateTime.MinValue.AddSeconds(newLocked.time) ;
								DateTime nearTime = DateTime.MinValue.AddSeconds(m_currentTime) ;
								
								for (int j = 0 ; j < m_ObfuscationDetails.Count ; ++j) {
									if (m_ObfuscationDetails[j].id == ObfuscationID && 
										m_ObfuscationDetails[j].time > newLocked.time && 
										m_ObfuscationDetails[j].time < time) {
										od = (ObfuscationDetails)m_ObfuscationDetails[j].Clone() ;
										DateTime marginTime = DateTime.MinValue.AddSeconds(od.time) ;
										od.rect = this.ScaleRect(initialNewLoc, refTime, initialOldRect, nearTime, marginTime) ;
										m_ObfuscationDetails[j] = od ;
									}
								}
							}
						}
					} else {
						// With no new rectangle, the shape is copied forward onto later keyframes
						// and stops at the first locked one. These entries are changed in place,
						// not cloned.
						for (int j = 0 ; j < m_ObfuscationDetails.Count ; ++j) {
							if (m_ObfuscationDetails[j].id == ObfuscationID && m_ObfuscationDetails[j].time > time) {
								if (m_ObfuscationDetails[j].locked) break ;
								od = m_ObfuscationDetails[j] ;
								if (!justRectangle) {
									od.shape = shape ;
								}
								m_ObfuscationDetails[j] = od ;
							}
						}
					}
				}
			}
			this.ForceReCompose() ;
			return true ;
		}

		/// <summary>
		/// Moves or resizes an existing keyframe only. The shape, lock and visible values passed
		/// are ignored because justRectangle is true.
		/// </summary>
		private bool EditObfuscationRectangle(long ObfuscationID, double time, short x, short y, short width, short height) {
			return this.EditObfuscation(ObfuscationID, time, x, y, width, height, ObfuscationType.Rectangle, false, false, true) ;
		}
		
		public bool EditObfuscation(long ObfuscationID, double time, short x, short y, short width, short height, ObfuscationType shape, bool locked, bool visible) {
			return this.EditObfuscation(ObfuscationID, time, x, y, width, height, shape, locked, visible, false) ;
		}

		public void TrackCurrentObfuscation(BackgroundWorker trackWorker) {
			try {
				trackHandler = new System.ComponentModel.DoWorkEventHandler(this.DoTrack) ;
				trackWorker.DoWork += trackHandler ;
				trackWorker.RunWorkerAsync() ;
			} catch {}
		}

		
		/// <summary>
		/// Runs on the worker thread. Blurring and normal frame handling are switched off, then
		/// frames are pulled one by one from a separate grabber. The reference patch taken from the
		/// current frame is searched for in each new frame, and each match is written back as a
		/// keyframe.
		/// </summary>
		private void DoTrack(object sender, DoWorkEventArgs e) {
			this.m_bTracking = true ;
			IsBlurVisible = false ;
			processingNewFrame = true ;
			BackgroundWorker w = (BackgroundWorker)sender ;
			m_bCancel = false ;
			try {
				// Without a selection, only the finally block runs.
				if (m_selectedObfuscation >= 0) {
					Pause() ;
					// first things first: get details of selected obfuscation
					ObfuscationDetails process = new ObfuscationDetails() ;
					
					for (int i = 0 ; i < m_ObfuscationDetails.Count ; ++i) {
						if (m_ObfuscationDetails[i].time == CurrentAveragedTime && m_ObfuscationDetails[i].id == m_selectedObfuscation) {
							
							process = (ObfuscationDetails)m_ObfuscationDetails[i].Clone() ;
							break ;
						}
					}
					// get reference from current frame, snip to selected area
					Rgb24 imagePortion_current = Rgb24.FromBitmap(this.m_pCurrentFrame) ;
					Rgb24 snipped_current = imagePortion_current.Clip(process.rect) ;
					Rectangle nextLocation = Rectangle.Empty ;
					Pause() ;
					// initialize track grabber
					trackGrabber = new SequentialFrameGrabber(player.FileName, SequentialFrameGrabber.GrabberType.Qedit, true) ;
					trackGrabber.OnNewFrame += new SequentialFrameGrabber.NewRGB24FrameCallback(trackGrabber_OnNewFrame) ;
					trackGrabber.StartGrab(CurrentTime) ;
					// Waits for the grabber to deliver the first frame at the start time; a timeout
					// ends tracking.
					if (trackLock.WaitOne(5000, false) == false) return ;

					// begin
					if (snipped_current != null) {
						// The loop runs while track_last_frame is unset or less than five seconds
						// old. It also stops on a frame timeout, cancellation or a failed match.
						for (int iter = 0 ; track_last_frame == DateTime.MinValue || track_last_frame.AddSeconds(5) > DateTime.Now ; ++iter) {
							
							trackGrabber.RequestNextVideoFrame() ;
							
							if (trackLock.WaitOne(5000, false) == false) break ;

							// m_pCurrentFrame has just been refreshed by the callback through
							// ProcessNewFrame.
							Rgb24 imagePortion_next = Rgb24.FromBitmap(this.m_pCurrentFrame) ;
							
							// get data on obfuscation at current corrected time
							ObfuscationDetails apply = new ObfuscationDetails() ;
							for (int i = 0 ; i < m_ObfuscationDetails.Count ; ++i) {
								if (m_ObfuscationDetails[i].time == CurrentAveragedTime && m_ObfuscationDetails[i].id == m_selectedObfuscation) {
									apply = (ObfuscationDetails)m_ObfuscationDetails[i].Clone() ;
									break ;
								}
							}

							if (w.CancellationPending) {
								m_bCancel = true ;
							} else {
								// The search scans ±8 pixels around the last known area and
								// accepts a match whose averaged score is under 50.
								RectangleF newLoc = this.FindClosestMatch(imagePortion_next, snipped_current, process.rect, 8 , 50D) ;
								Rectangle newLocation = new Rectangle((int)newLoc.X, (int)newLoc.Y, (int)newLoc.Width, (int)newLoc.Height) ;

								if (newLocation != Rectangle.Empty) {
									// Only forcing 1 out of five permanent locked keyframes
																		
									bool lockIt = (((iter % 5) != 0 ) ? false : true) ;
									this.EditObfuscation(apply.id, CurrentAveragedTime, (short)newLocation.Left, (short)newLocation.Top, (short)newLocation.Width, (short)newLocation.Height, apply.shape, lockIt, apply.visible) ;
									// create current
									if (newLocation.Size != snipped_current.Size) {
										// crop
										snipped_current = imagePortion_next.Clip(newLocation) ;
									}
									process.rect = newLocation ;
									nextLocation = newLocation ;
								} else {
									m_bCancel = true ;
								}
							}

							if (m_bCancel) {
								// force lock
								this.EditObfuscation(apply.id, CurrentAveragedTime, (short)nextLocation.Left, (short)nextLocation.Top, (short)nextLocation.Width, (short)nextLocation.Height, apply.shape, true, apply.visible) ;
								break ;
							} else {
								// Progress is the current time as a share of the duration. For
								// example, 30 s of 120 s reports 25.
								w.ReportProgress((int)((m_currentTime / this.SourceFileDuration) * 100.0F)) ;
								e.Result = true ;
							}
						}
					}
					if (w.CancellationPending) {
						e.Cancel = true ;
						e.Result = true ;
					}
				}
			} catch {
				e.Result = false ;
			} finally {
				// Cleanup runs on every path. It releases the grabber, resets progress, restores
				// blurring and frame handling, detaches the handler so the worker can be reused,
				// and seeks the player back to the tracked time.
				if (trackGrabber != null) {
					trackGrabber.StopGrab() ;
					trackGrabber.Release() ;
					trackGrabber = null ;
				}
				w.ReportProgress(0) ;
				m_bTracking = false ;
				processingNewFrame = false ;
				this.IsBlurVisible = true ;
				w.DoWork -= trackHandler ;
				this.player.Position = this.Timeline.ConvertTime(m_currentTime, TimeConversion.VirtualToReal) ;
			}			
		}
		
		/// <summary>
		/// Grabber callback. It converts and shows the frame under a lock on this control, records
		/// its time and wakes DoTrack. It returns -1 once cancellation is set and 0 otherwise.
		/// </summary>
		private int trackGrabber_OnNewFrame(MediaCore.SequentialFrameGrabber.BufferType type, double secs_offset, byte[] rgb24) {			
			if (type == SequentialFrameGrabber.BufferType.VideoFrameRGB24) {
				lock(this) {
					Bitmap newBmp = this.ResizeForPAR(rgb24) ;
					ProcessNewFrame(newBmp, TargetSize, false) ;
				}
				m_currentTime = secs_offset ;
				if (this.FrameChanged != null) this.FrameChanged(m_currentTime) ;
				trackLock.Set() ;
			}
			return ((this.m_bCancel) ? -1 : 0) ;			
		}

		/// <summary>
		/// Tries every offset from -scanDepth to scanDepth-1 on each axis, which is 256 positions
		/// for a depth of 8. Each position where the full-size region fits is scored with
		/// GetPixelSAD plus a distance penalty, and the lowest score wins.
		/// </summary>
		private RectangleF FindClosestMatch(Rgb24 orig, Rgb24 imageSectionData, Rectangle originalImageRegion, int scanDepth, double tolerance) {

			if (imageSectionData.Size != originalImageRegion.Size) throw new SSException(SSExceptionCode.InvalidArgument, "Sizes are different") ;

			int minScore = int.MaxValue ;
			RectangleF winner = RectangleF.Empty ;
			try {
				double minX = scanDepth ; // +- X
				double minY = scanDepth ; // +- Y

				for (double chkY = -minY ; chkY < minY ; ++ chkY) {
					for (double chkX = -minX ; chkX < minX ; ++ chkX) {
						RectangleF checkRegion = this.ConstrainRect((float)(originalImageRegion.Left + chkX), (float)(originalImageRegion.Top + chkY), (float)originalImageRegion.Width, (float)originalImageRegion.Height) ;
						if (checkRegion.Width == originalImageRegion.Width && checkRegion.Height == originalImageRegion.Height) {
							
							int score = orig.GetPixelSAD(imageSectionData, checkRegion) ;
							// The penalty is ((|dx|+|dy|)·8)². For example, an offset of (2,1)
							// adds 24² = 576, so nearby positions win ties with far ones.
							score += (int)Math.Pow((Math.Abs(chkX) + Math.Abs(chkY)) * 8, 2) ;
							
							if (score < minScore) {
								minScore = score ;
								winner = checkRegion ;
							}
						}
					}
				}
				
				// The winning score is divided by width·height·3. For example, a 20×10 area
				// scoring 12000 gives 12000/600 = 20, under 50, so it is returned. Otherwise
				// RectangleF.Empty comes back, which DoTrack treats as lost.
				double newTol = ((double)minScore / (originalImageRegion.Width * originalImageRegion.Height * 3)) ;
				if (newTol < tolerance) {
					return winner ;
				} else {
					System.Console.WriteLine(newTol + ":" + winner.ToString()) ;
				}
			} catch {}

            return RectangleF.Empty;
		}

		private Image m_imgForNewImageOverlays = null ;

		[Browsable(false)]
		public Image ImageForNewImageOverlays {
			get {
				return m_imgForNewImageOverlays ;
			}
			// Stores a clone turned 180° and flipped horizontally, which amounts to a vertical
			// flip. The getter returns that clone, so setting the same original again compares
			// unequal and clones again.
			set {
				if (this.m_imgForNewImageOverlays != value) {
					m_imgForNewImageOverlays = (Image)value?.Clone() ;
					m_imgForNewImageOverlays?.RotateFlip(RotateFlipType.Rotate180FlipX) ;
				}
			}
		}

		/// <summary>
		/// Reuses an existing entry when the same Image object, by reference, is already in the
		/// list. Otherwise it appends the image and returns the new index.
		/// </summary>
		private int AddImageToList(Image img) {
			for (int i = 0 ; i < m_images.Count ; ++i) {
				if (img == m_images[i]) {
					return i ;
				}
			}
			m_images.Add(img) ;
			return m_images.Count - 1 ;
		}

		/// <summary>
		/// Errors are swallowed, leaving the list and the indexes as they were at that point.
		/// </summary>
		private void DeleteImageFromListIfUnused(int index) {
			try {
				foreach(ObfuscationDetails details in m_ObfuscationDetails) {
					// An image still referenced by any keyframe is kept.
					if (details.associatedImageIndex == index) {
						return ;
					}
				} 
				m_images.RemoveAt(index) ;				
				// The images after it have moved down one place, and so do the indexes that refer to them.
				foreach(ObfuscationDetails details in m_ObfuscationDetails) {
					// This changes shared keyframe objects in place, unlike the clone-and-replace
					// used elsewhere.
					if (details.associatedImageIndex > index) --details.associatedImageIndex ;
				}
			} catch {}	
		}

		public void JumpToSelectedObfuscationStart() {
			try {
				if (m_ObfuscationBounds.ContainsKey(m_selectedObfuscation)) {
					Pause() ;
					// Seeks to the precise start time, not the frame-aligned one.
					this.CurrentTime = m_ObfuscationBounds[m_selectedObfuscation].preciseStart ;
				}
			} catch {}
		}

		public void JumpToSelectedObfuscationEnd() {
			try {
				if (m_ObfuscationBounds.ContainsKey(m_selectedObfuscation)) {
					Pause() ;
					this.CurrentTime = m_ObfuscationBounds[m_selectedObfuscation].preciseEnd ;
				}
			} catch {}
		}

		/// <summary>
		/// Plays from the frame-aligned start. m_dPreviewPlaybackEnd marks where playback should
		/// stop, and listeners are told the status is now Preview.
		/// </summary>
		public void PreviewSelectedObfuscation() {
			try {
				if (m_ObfuscationBounds.ContainsKey(m_selectedObfuscation)) {
					Pause() ;
					this.CurrentTime = m_ObfuscationBounds[m_selectedObfuscation].start ;
					m_dPreviewPlaybackEnd = m_ObfuscationBounds[m_selectedObfuscation].end ;
					this.Play(false) ;
					m_status = MediaCore.MediaPlayer.MediaStatus.Preview ;
					if (this.MediaStatusChanged != null) {
						this.MediaStatusChanged(MediaCore.MediaPlayer.MediaStatus.Preview) ;
					}
				}
			} catch {}
		}

		/// <summary>
		/// Snaps a time to the nearest multiple of SecondsPerFrame, rounded to milliseconds. With
		/// 0.04 s frames, 1.237 gives a remainder of -0.003 and so 1.24, while 1.21 gives 0.01 and
		/// so 1.20.
		/// </summary>
		public double ToAveragedTime(double precise) {
			precise = Math.Round(precise, 3) ;
			double remain = Math.IEEERemainder(precise, this.SecondsPerFrame) ;
			remain = Math.Round(remain, 3) ;
			return Math.Round(precise - remain, 3) ;
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public List<ObfuscationDetails> Obfuscations {
			get {
				// The list is a copy but its keyframes are shared, so callers should not change
				// them.
				return new List<ObfuscationDetails>(this.m_ObfuscationDetails) ;
			}
			set {
				// The setter clones each keyframe, so later changes by the caller do not reach the
				// control.
				m_ObfuscationDetails.Clear() ;
				if (value != null) {
					foreach(ObfuscationDetails d in value) {
						m_ObfuscationDetails.Add((ObfuscationDetails)d.Clone()) ;
					}
				}
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public SortedList<long, ObfuscationEffectiveBounds> ObfuscationBounds {
			get {
				// The getter copies the list but shares the bounds objects. The setter clones each
				// one.
				return new SortedList<long, ObfuscationEffectiveBounds>(m_ObfuscationBounds) ;
			}
			set {
				m_ObfuscationBounds.Clear() ;
				if (value != null) {
					foreach(KeyValuePair<long, ObfuscationEffectiveBounds> kvp in value) {
						m_ObfuscationBounds.Add(kvp.Key, (ObfuscationEffectiveBounds)kvp.Value.Clone()) ;
					}
				}
			}
		}
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]

		public List<Image> ObfuscationImages {
			get {
				return new List<Image>(this.m_images) ;
			}
			set {
				m_images.Clear() ;
				if (value != null) {
					foreach (Image i in value) {
						m_images.Add((Image)i.Clone()) ;
					}
				}
			}
		}

		/// <summary>
		/// Clears images, bounds and keyframes without redrawing.
		/// </summary>
		public void ClearObfuscations() {
			m_images.Clear() ;
			m_ObfuscationBounds.Clear() ;
			m_ObfuscationDetails.Clear() ;
		}

		private void DrawDFaceDisplay(Graphics g) {
			try {
				if (CurrentControlMode == ControlMode.DFace &&
					m_bPlaying == false) {
					if (m_ObfuscationDetails.Count == 0) {
						Rectangle rcDraw = this.DrawRectangle ;
						rcDraw.Height = rcDraw.Height / 2 ;
						rcDraw.Y = rcDraw.Height + rcDraw.Top ;
						string msg = ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_ONVIDEO_DRAW_DFACE"] ;
						StringFormat sf = new StringFormat() ;
						sf.Alignment = StringAlignment.Center ;
						sf.LineAlignment = StringAlignment.Center ;
						
						g.DrawString(msg, new Font("Arial", 10.0F, FontStyle.Bold), Brushes.DarkGray, rcDraw, sf) ;
						// The hint is drawn again one pixel up and left in orange over the dark
						// gray copy, giving it a shadow.
						rcDraw.Offset(-1, -1) ;
						g.DrawString(msg, new Font("Arial", 10.0F, FontStyle.Bold), Brushes.Orange, rcDraw, sf) ;
					} else {
						
						this.DrawObfuscationBounds(null, false, g) ;
					}
				}
			} catch {}
		}
		/// <summary>
		/// The shared colour matrix passes colours unchanged and halves alpha, which draws images
		/// at 50% opacity.
		/// </summary>
		static NewSolvavioEditControl() {
			EditControlInstance = null ;

			float[][] colorArray = new float[][]{
													new float[]{ 1, 0, 0, 0, 0},
													new float[]{ 0, 1, 0, 0, 0},
													new float[]{ 0, 0, 1, 0, 0},
													new float[]{ 0, 0, 0, 0.5f, 0},
													new float[]{ 0, 0, 0, 0, 1}} ;
			
			opacityModColorMatrix = new ColorMatrix(colorArray) ;
		}
		/// <summary>
		/// How an overlay looks at one time: anchor, opacity and scale, plus the time it applies
		/// from. A timeIndex of -1 means no time is set.
		/// </summary>
		[Serializable]
		public class AppearanceState : ICloneable {
			public Horizontal horiz = Horizontal.Center ;
			public Vertical vert = Vertical.Center ;
			public double timeIndex = -1 ;
			public float opacity = 1F ;
			public float scale = 1F ;
            
			public AppearanceState() {}
			public AppearanceState(Horizontal h, Vertical v, double f, float op, float size) {
				horiz = h ;
				vert = v ;
				timeIndex = f ;
				opacity = op ;
				scale = size ;
			}

			public AppearanceState(AppearanceState pos) {
				this.horiz = pos.horiz ;
				this.vert = pos.vert ;
				this.timeIndex = pos.timeIndex ;
				this.opacity = pos.opacity ;
				this.scale = pos.scale ;
			}

			/// <summary>
			/// Reads a node with exactly five children. Other nodes and parse errors leave the
			/// defaults, though fields set before a failing parse keep their new values.
			/// </summary>
			public AppearanceState(System.Xml.XmlNode node, double startTime, double endTime) {
				try {
					if (node.ChildNodes.Count == 5) {
						System.Globalization.NumberFormatInfo numberFormat = new System.Globalization.NumberFormatInfo() ;
						numberFormat.CurrencyDecimalSeparator = "." ;
						float rel = float.Parse(node["Frame"].ChildNodes[0].Value, numberFormat) ;
						// Frame is a fraction of the span. For example, 0.5 with start 10 and end
						// 14 gives 2.00 + 10 = 12.
						this.timeIndex = Math.Round(rel * (endTime - startTime), 2) ;
						this.timeIndex += startTime ;
						this.horiz = (Horizontal)Enum.Parse(typeof(Horizontal), node["HorizontalLocation"].ChildNodes[0].Value) ;
						this.vert = (Vertical)Enum.Parse(typeof(Vertical), node["VerticalLocation"].ChildNodes[0].Value) ;
						this.opacity = float.Parse(node["Opacity"].ChildNodes[0].Value, numberFormat) ;
						this.scale = float.Parse(node["Scale"].ChildNodes[0].Value, numberFormat) ;
					}
				} catch {}
			}

			public object Clone() {
				return new AppearanceState(this) ;
			}
		}		
	}
}
