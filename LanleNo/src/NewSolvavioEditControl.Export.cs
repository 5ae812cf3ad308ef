/*
 * Renders the edited timeline into a media file on a BackgroundWorker thread. exportWorker_DoWork
 * resets the shared grabber fields, picks frame grabbers from the output extension and any
 * replacement audio, and builds a MediaWriter and a MediaWriterFrameManager (mwfm). It then writes
 * start-title frames, the source section and end-title frames in that order. During the source
 * section, grabber_OnNewFrame does the writing: it buffers audio, processes and buffers video,
 * pauses grabbers when buffers fill and asks for jumps past invalid timeline regions, while
 * DoWork's polling loop resumes paused grabbers and ends the export on a stall. Failures come back
 * through e.Result with a localized prefix, and the finally block stops and releases the writer,
 * grabbers and providers.
 */
using System;
using System.Drawing;
using System.IO;
using System.ComponentModel;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using System.Reflection;

using DirectShowLib;
using MediaCore;
using Braderio;
using UIControls;

namespace LanleNo
{
    /// <summary>
    /// Summary description for NewSolvavioEditControl.
    /// </summary>
    public partial class NewSolvavioEditControl : System.Windows.Forms.UserControl
    {
        #region Export Management

        /// <summary>
        /// Takes the output path as e.Argument. On success e.Result stays null, on cancellation
        /// e.Cancel is set, and on failure e.Result holds an Exception or, when IsTubeWiz, an
        /// ExportErrorReport. A timeline with zero or negative TotalDuration returns at once with a
        /// null result, but the finally block still runs and resets the export state.
        /// </summary>
        private void exportWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            Exception retException = null;
            // The worker is kept in a field because grabber_OnNewFrame and ReportProgress read
            // CancellationPending and report progress through it from outside this method.
            worker = (BackgroundWorker)sender;            
            e.Result = null;

            // These flags are set before the try block so that the finally block always clears
            // them, even when an early check throws.
            processingNewFrame = true;
            exporting = true;
            // The listener collects trace lines written under MediaWriter.TraceDescription during
            // the export. Its text goes into the error report on failure, and it is removed again
            // in the finally block.
            ExportTrace exportTrace = new ExportTrace(MediaWriter.TraceDescription);
            Trace.Listeners.Add(exportTrace);

            // The message prefix is read before the try block so the catch block can build its
            // message without another lookup that might fail.
            string criticalException = UIBase.ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_EXPORT_FAIL"];
            
            try
            {
                if (Timeline.TotalDuration <= 0)
                    return;

                string filePath = (string)e.Argument;
                // The extension is lowercased so that ".MP4" and ".mp4" choose the same grabber
                // and writer preset. A path with no extension matches no preset, so writer stays
                // null and writer.Start fails inside the writer try block, which reports the
                // writer error.
                string filext = Path.GetExtension(filePath).ToLower();

                Trace.WriteLine("Attempting export to " + (string)e.Argument, MediaWriter.TraceDescription);
                
                // Because writer is cleared here, the writer setup block below always runs for
                // this export.
                writer = null;
                aprov = null;
                // prov feeds video samples to the writer. The audio-only branch below sets it to
                // null, and later code treats a null prov as "no video output".
                prov = new MediaWriter.GenericSampleProvider("Video");
                double length = Timeline.TotalDuration;
                double pct_step = 100 / length;

                IsBlurVisible = true;

                // reset stuff for grabbers:
                last_frame = DateTime.MinValue;
                // Clearing the thumbnail lets ReportProgress capture a new one once this export
                // passes 50%.
                m_mru_thumbnail = null;
                jumpRequired = false;
                jumpToTime = 0.0;
                audioGrabberPaused = false;
                videoGrabberPaused = false;
                // These flags and the pause and jump fields are shared with grabber_OnNewFrame.
                // They are reset here so that state left over from earlier playback or an earlier
                // export cannot pause, jump or time out this run.
                m_bGrabberRunning = m_bAudioGrabberRunning = false;
                inValidRegion = false;

                // reset time
                Pause();
                // The timeline is paused and rewound before grabbing, so the title loops below
                // start from time zero.
                CurrentTime = 0;

                // get grabber info:
                IntPtr handle = (IntPtr)Invoke(new HandleRetrievalCB(GetHandle));

                // setup grabber:
                if (player != null && (filext == ".wav" || filext == ".mp3"))
                {
                    // allow wav output only
                    prov = null;
                    // For .wav or .mp3 output only an audio grabber is built on the source, and
                    // prov is null. grabber_OnNewFrame then reports progress from audio sample
                    // offsets, because no video frames arrive.
                    grabber = new SequentialFrameGrabber(player.FileName,
                        SequentialFrameGrabber.GrabberType.AudioGrab, true);
                    grabber.OnNewFrame += new SequentialFrameGrabber.NewRGB24FrameCallback(grabber_OnNewFrame);
                }
                else if (ReplacementAudioFile != null)
                {
                    // With a replacement audio file, video still comes from the player's source
                    // file (if a player exists), while audio comes from a separate agrabber over
                    // the replacement file. A missing file aborts the export before anything is
                    // written.
                    if (File.Exists(ReplacementAudioFile))
                    {
                        Trace.WriteLine("Using replacement audio source " + ReplacementAudioFile, MediaWriter.TraceDescription);
                        if (player != null)
                        {
                            grabber = new SequentialFrameGrabber(player.FileName,
                                SequentialFrameGrabber.GrabberType.VideoGrab, true);
                            grabber.OnNewFrame += new SequentialFrameGrabber.NewRGB24FrameCallback(grabber_OnNewFrame);
                        }

                        // Both grabbers share one callback and are told apart by BufferType.
                        // Wherever audio is requested, agrabber is used when it exists, otherwise
                        // the shared grabber.
                        agrabber = new SequentialFrameGrabber(ReplacementAudioFile,
                            SequentialFrameGrabber.GrabberType.AudioGrab, true);
                        agrabber.OnNewFrame += new SequentialFrameGrabber.NewRGB24FrameCallback(grabber_OnNewFrame);
                    }
                    else
                    {
                        // This message becomes the suffix after the IDS_EXPORT_FAIL prefix in the
                        // catch block below.
                        throw new Exception(UIBase.ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_ERROR_EXPORT_AUDIO_GONE"]);
                    }
                }
                // start normal grabber - both audio and video grabber on same source
                else if (player != null)
                {
                    // normal export with audio
                    grabber = new SequentialFrameGrabber(player.FileName,
                        ExcludeAudio ? SequentialFrameGrabber.GrabberType.VideoGrab : SequentialFrameGrabber.GrabberType.AudioVideo, true);
                    // When ExcludeAudio is set the grabber delivers only video, so no audio
                    // properties are read below and the writer gets no audio provider.
                    grabber.OnNewFrame += new SequentialFrameGrabber.NewRGB24FrameCallback(grabber_OnNewFrame);
                }

                double spp = 1 / FrameRate;
                WaveFormatEx audio_props = null;
                // Title durations split the output into three parts: start-title frames from time
                // zero, the grabbed source, then end-title frames over the last endOffset seconds
                // of TotalDuration.
                double startOffset = GetStartTitleDuration();
                double endOffset = GetEndTitleDuration();

                if (writer == null)
                {
                    try
                    {
                        // Replacement audio properties are used only when video is also being
                        // written (prov not null). Otherwise the shared grabber's audio properties
                        // are used, unless ExcludeAudio suppresses audio.
                        if (ReplacementAudioFile != null && prov != null)
                        {
                            audio_props = MediaPlayer.GetAudioProperties(ReplacementAudioFile);
                        }
                        else if (player != null && !ExcludeAudio)
                        {
                            audio_props = grabber.AudioProperties;
                        }

                        if (audio_props != null)
                        {
                            // audBps is passed to the MediaWriterFrameManager constructor below,
                            // together with the frame rate.
                            audBps = audio_props.nAvgBytesPerSec;

                            Trace.WriteLine("Audio Properties:", MediaWriter.TraceDescription);
                            Trace.WriteLine("Channels:" + audio_props.nChannels, MediaWriter.TraceDescription);
                            Trace.WriteLine("Sample rate:" + audio_props.nSamplesPerSec, MediaWriter.TraceDescription);
                            Trace.WriteLine("Bits per sample:" + audio_props.wBitsPerSample, MediaWriter.TraceDescription);
                            Trace.WriteLine("Avg Bytes/s:" + audio_props.nAvgBytesPerSec, MediaWriter.TraceDescription);
                            // aprov is created only when an audio format is known. A null aprov is
                            // how the rest of the export, including the callback, knows there is
                            // no audio track.
                            aprov = new MediaWriter.GenericSampleProvider("Audio");
                        }
                        else
                        {
                            Trace.WriteLine("Audio Properties: No audio stream to export", MediaWriter.TraceDescription);
                        }
                    }
                    catch
                    {
                        // Any failure while reading audio properties is replaced by a single
                        // localized audio error. The original exception text is not kept.
                        throw new Exception(UIBase.ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_ERROR_EXPORT_AUDIO"]);
                    }

                    // at this point if we have more than 2 audio channels catch it
                    if (audio_props != null && audio_props.nChannels > 2)
                    {
                        // Only mono and stereo pass this check. For example, a six-channel track
                        // stops the export before any output file is created.
                        throw new Exception(UIBase.ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_ERROR_EXPORT_AUDIO_SURROUND"]);
                    }

                    // Writing over the source file is rejected (same file error), before the
                    // overwrite below could delete it.
                    if (filePath == FilePath)
                    {
                        throw new Exception(UIBase.ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_ERROR_EXPORT_WRITER"]);
                    }

                    // allow overwrite
                    try
                    {
                        if (File.Exists(filePath))
                        {
                            // An existing output file is deleted before the writer opens the path.
                            // If the delete fails, for example because the file is locked, the
                            // export stops with the overwrite error.
                            File.Delete(filePath);
                        }
                    }
                    catch
                    {
                        throw new Exception(UIBase.ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_ERROR_EXPORT_FILE_OVERWRITE"]);
                    }

                    // start writer:
                    try
                    {
                        // AVI QT - IDS_EXPORT_FORMAT_AVI_QT
                        if (filext == ".avi")
                        {
                            // For .avi output, IsTubeWiz selects the DV2 preset instead of AVI_QT.
                            // All video presets receive a 24bpp RGB bitmap of m_OUTPUT_SIZE along
                            // with both providers.
                            if (IsTubeWiz)
                            {
                                writer = new MediaWriter(FrameRate, prov, aprov,
                                    new Bitmap(m_OUTPUT_SIZE.Width,
                                        m_OUTPUT_SIZE.Height,
                                        System.Drawing.Imaging.PixelFormat.Format24bppRgb),
                                    audio_props, (string)e.Argument, MediaWriter.OutputPreset.DV2);
                            }
                            else
                            {
                                writer = new MediaWriter(FrameRate, prov, aprov,
                                    new Bitmap(m_OUTPUT_SIZE.Width,
                                        m_OUTPUT_SIZE.Height,
                                        System.Drawing.Imaging.PixelFormat.Format24bppRgb),
                                    audio_props, (string)e.Argument, MediaWriter.OutputPreset.AVI_QT);
                            }
                        }
                        // WMV: IDS_EXPORT_FORMAT_WMV
                        else if (filext == ".wmv")
                        {
                            writer = new MediaWriter(FrameRate, prov, aprov,
                                new Bitmap(m_OUTPUT_SIZE.Width, 
                                    m_OUTPUT_SIZE.Height, 
                                    System.Drawing.Imaging.PixelFormat.Format24bppRgb),
                                audio_props, (string)e.Argument, MediaWriter.OutputPreset.WMV);
                        }
                        // MKV: IDS_EXPORT_FORMAT_MKV
                        else if (filext == ".mkv")
                        {
                            writer = new MediaWriter(FrameRate, prov, aprov,
                                new Bitmap(m_OUTPUT_SIZE.Width, 
                                    m_OUTPUT_SIZE.Height, 
                                    System.Drawing.Imaging.PixelFormat.Format24bppRgb),
                                audio_props, (string)e.Argument, MediaWriter.OutputPreset.MKV);
                        }
                        // MP4-iPhone - IDS_EXPORT_FORMAT_MP4_IPHONE_ATV
                        else if (filext == ".mp4")
                        {
                            writer = new MediaWriter(FrameRate, prov, aprov,
                                new Bitmap(m_OUTPUT_SIZE.Width, 
                                    m_OUTPUT_SIZE.Height, 
                                    System.Drawing.Imaging.PixelFormat.Format24bppRgb),
                                audio_props, (string)e.Argument, MediaWriter.OutputPreset.MP4_I);
                        }
                        // FLV - IDS_EXPORT_FORMAT_FLV
                        else if (filext == ".flv")
                        {
                            writer = new MediaWriter(FrameRate, prov, aprov,
                                new Bitmap(m_OUTPUT_SIZE.Width, 
                                    m_OUTPUT_SIZE.Height, 
                                    System.Drawing.Imaging.PixelFormat.Format24bppRgb),
                                audio_props, (string)e.Argument, MediaWriter.OutputPreset.FLV);
                        }
                        // WAV
                        else if (filext == ".wav")
                        {
                            // The audio-only presets get no video provider and no bitmap, so only
                            // aprov feeds the writer.
                            writer = new MediaWriter(FrameRate, null, aprov, null,
                            audio_props, (string)e.Argument, MediaWriter.OutputPreset.WAV);
                        }
                        // MP3 - IDS_EXPORT_FORMAT_MP3
                        else if (filext == ".mp3")
                        {
                            writer = new MediaWriter(FrameRate, null, aprov, null,
                            audio_props, (string)e.Argument, MediaWriter.OutputPreset.MP3);
                        }
                        
                        // The frame manager shares prov and aprov with the writer. Video samples
                        // and audio bytes are buffered in it, and each WriteSamples call passes
                        // them on, returning true while more remain.
                        mwfm = new MediaWriterFrameManager(FrameRate, audBps, prov, aprov);
                        // With no audio track, audio is marked complete up front. Otherwise the
                        // completion loops, which wait for both audio and video, would never end.
                        if (audio_props == null)
                            mwfm.AudioCompleted = true;
                        writer.Start();
                    }
                    catch
                    {
                        // A constructor failure, an unmatched extension (null writer) or a failing
                        // Start all arrive here as the same writer error.
                        throw new Exception(UIBase.ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_ERROR_EXPORT_WRITER"]);
                    }
                }

                bool cont = true;
                // Frame dimensions switch to the output size for the export and are set back to
                // the target size in the finally block.
                m_FRAME_WIDTH = m_OUTPUT_SIZE.Width;
                m_FRAME_HEIGHT = m_OUTPUT_SIZE.Height;
            
                // begin export:
                flushAudioBuffer = false;

                // add start title:
                if (startOffset > 0)
                {
                    // With replacement audio, agrabber starts at zero during the start title so
                    // the audio also covers the title frames. m_bAudioGrabberRunning stops it from
                    // being started a second time below.
                    if (agrabber != null)
                    {
                        m_bAudioGrabberRunning = true;
                        agrabber.StartGrab(0);
                    }

                    // Each pass sets CurrentTime and buffers the current m_pEditedFrame at that
                    // time. A 3 s title at SecondsPerFrame 0.04 gives about 75 frames.
                    for (double secs = 0; secs < startOffset; secs += SecondsPerFrame)
                    {
                        CurrentTime = secs;
                        mwfm.BufferVideoSample(CurrentTime, m_pEditedFrame);
                        try
                        {
                            // A failure while writing or reporting clears cont, which ends the
                            // loop and raises the titles error just after it.
                            mwfm.WriteSamples(false, agrabber == null);
                            ReportProgress(m_currentTime);
                        }
                        catch
                        {
                            cont = false;
                        }

                        // Cancellation leaves the loop with cont still true, so the code below
                        // skips the remaining steps and sets e.Cancel at the end.
                        if (!cont || worker.CancellationPending) break;
                    }
                }

                if (!cont)
                {
                    throw new Exception(UIBase.ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_ERROR_EXPORT_TITLES"]);
                }

                // add original:
                if (cont && !worker.CancellationPending)
                {
                    /*
                     * when the MediaWriter.MuxVideoFrame is called it will request the next frame rather
                     * than waiting for the grabber to stop the next frame.  This way we avoid an ugly
                     * race condition similar to what you find with DANs
                     */

                    if (grabber != null)
                    {
                        // The grabber starts at Timeline.Start in source time. From here on,
                        // grabber_OnNewFrame writes the source section while this thread only
                        // polls.
                        m_bGrabberRunning = true;
                        grabber.StartGrab(Timeline.Start);
                    }

                    // agrabber is started here only if the start title did not already start it.
                    if (agrabber != null && !m_bAudioGrabberRunning)
                    {
                        m_bAudioGrabberRunning = true;
                        agrabber.StartGrab(0);
                    }

                    // wait for grabbers:
                    if (grabber != null)
                    {
                        // This loop wakes about once a second until both streams are complete, the
                        // export is cancelled or cont is cleared. Each pass resumes paused
                        // grabbers and checks for a stalled or stopped grabber.
                        while ((!mwfm.VideoCompleted || !mwfm.AudioCompleted)
                            && !worker.CancellationPending
                            && cont)
                        {
                            Application.DoEvents();
                            Thread.Sleep(1000);

                            // process paused states:
                            if (audioGrabberPaused && videoGrabberPaused)
                            {
                                // When both grabbers are paused, both are resumed together so
                                // neither waits on the other.
                                audioGrabberPaused = false;
                                if (agrabber != null)
                                    agrabber.RequestNextAudioFrame();
								else grabber.RequestNextAudioFrame();
                                videoGrabberPaused = false;
                                grabber.RequestNextVideoFrame();
                            }
                            else if (audioGrabberPaused && mwfm.BufferedAudioByteCount < (mwfm.BufferedAudioByteCapacity / 2.0))
                            {
                                // Paused audio resumes once the buffer is below half its capacity.
                                // For example, with a capacity of 192000 bytes it resumes below
                                // 96000 buffered bytes.
                                audioGrabberPaused = false;
                                if (agrabber != null)
                                    agrabber.RequestNextAudioFrame();
								else grabber.RequestNextAudioFrame();
                            }
                            else if (videoGrabberPaused && (mwfm.BufferedVideoFrameCount < 50 || mwfm.AudioCompleted))
                            {
                                // Paused video resumes when fewer than 50 frames are buffered, or
                                // when audio is already complete and no longer needs video to
                                // drain it.
                                videoGrabberPaused = false;
                                grabber.RequestNextVideoFrame();
                            }

                            // timeouts
                            bool timeout = false;
                            // last_frame is set by every callback that arrives before completion.
                            // DateTime.MinValue means no frame has arrived yet, so no timeout
                            // applies before the first frame; after that, 10 s without a frame
                            // ends both streams.
                            if (last_frame != DateTime.MinValue)
                            {
                                if (last_frame.AddSeconds(10) < DateTime.Now)
                                {
                                    timeout = true;
                                }
                            }
                            // A stopped main grabber ends both streams, while a stopped agrabber
                            // ends only audio.
                            if (!grabber.IsRunning || timeout)
                            {
                                mwfm.VideoCompleted = true;
                                mwfm.AudioCompleted = true;
                            }
                            if ((agrabber != null && !agrabber.IsRunning) || timeout)
                            {
                                mwfm.AudioCompleted = true;
                            }
                        }
                    }

                    // finish off writing:
                    if (!worker.CancellationPending && cont)
                    {
                        // After the grabbers finish, WriteSamples(true, false) is called
                        // repeatedly until it returns false, draining everything still buffered.
                        try
                        {
                            while (mwfm.WriteSamples(true, false));
                        }
                        catch
                        {
                            cont = false;
                        }
                    }

                    if (!cont)
                    {
                        // This error covers a failure while draining the source section.
                        throw new Exception(UIBase.ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_ERROR_EXPORT_ORIGINAL"]);
                    }

                    // add end title:
                    if (endOffset > 0 && cont && !worker.CancellationPending)
                    {
                        // End-title frames cover the last endOffset seconds. For example,
                        // TotalDuration 60 and endOffset 5 give frames from 55 up to, but not
                        // including, 60, each drained right after it is buffered.
                        for (double secs = Timeline.TotalDuration - endOffset; secs < Timeline.TotalDuration; secs += SecondsPerFrame)
                        {
                            CurrentTime = secs;
                            mwfm.BufferVideoSample(CurrentTime, m_pEditedFrame);
                            try
                            {
                                while (mwfm.WriteSamples(true, agrabber == null)) ;
                                ReportProgress(m_currentTime);
                            }
                            catch
                            {
                                cont = false;
                            }

                            if (!cont || worker.CancellationPending)
                                break;
                        }
                    }
                }

                // Cancellation takes priority over failure: e.Cancel is set and e.Result stays
                // null.
                if (worker.CancellationPending)
                    e.Cancel = true;
                else if (!cont)
                {
                    // cont can only be false here after a write failure in the end-title loop,
                    // because the earlier failures have already thrown.
                    throw new Exception(UIBase.ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_ERROR_EXPORT_CREDITS"]);
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the localized ones thrown above, becomes a new
                // Exception whose message is the IDS_EXPORT_FAIL text, ": ", and the original
                // message. The original exception itself is not attached.
                string dispString = criticalException + ": " + ex.Message;
                retException = new Exception(dispString);
                if (IsTubeWiz)
                {
                    // When GetSourceVideoInfoForReport returns null, SetVideoInfoTrace does
                    // nothing and the report is built with a null info object.
                    object vfi = GetSourceVideoInfoForReport();
                    SetVideoInfoTrace(vfi, exportTrace.ToString());
                    e.Result = new ExportErrorReport(vfi, retException);
                }
                else
                {
                    e.Result = retException;
                }
            }
            finally
            {
                // The providers get RequestStop before the writer is stopped and disposed. This
                // runs on success, cancellation and failure alike.
                if (prov != null)
                {
                    prov.RequestStop = true;
                }
                if (aprov != null)
                {
                    aprov.RequestStop = true;
                }
                if (writer != null)
                {
                    writer.Stop();
                    writer.Dispose();
                    writer = null;
                }
                if (grabber != null)
                {
                    grabber.StopGrab();
                    grabber.Release();
                    grabber = null;
                }
                if (agrabber != null)
                {
                    agrabber.StopGrab();
                    agrabber.Release();
                    agrabber = null;
                }

                // Removing exportHandler keeps a later export that subscribes it again from
                // running DoWork twice.
                worker.DoWork -= exportHandler;
                processingNewFrame = false;
                exporting = false;
                IsBlurVisible = false;
                // Frame size, blur and CurrentTime go back to their editing values whether or not
                // the export succeeded.
                m_FRAME_WIDTH = m_TARGET_WIDTH;
                m_FRAME_HEIGHT = m_TARGET_HEIGHT;

                // reset
                CurrentTime = 0;
                
                // The listener is removed last, so trace lines written during cleanup are still
                // collected by it.
                Trace.Listeners.Remove(exportTrace);
            }
        }

        /// <summary>
        /// Called for every audio or video buffer from either grabber. secs_offset is the sample's
        /// source time and rgb24 carries either frame pixels or audio bytes. It returns -1 when
        /// cancelled, after completion or when writing failed, otherwise 0.
        /// </summary>
        private int grabber_OnNewFrame(SequentialFrameGrabber.BufferType type, double secs_offset, byte[] rgb24)
        {
            int retval = 0;

            // On cancellation both streams are marked complete so the DoWork polling loop exits.
            if (worker.CancellationPending)
            {
                mwfm.VideoCompleted = true;
                mwfm.AudioCompleted = true;
                return -1;
            }

            // Once both streams are complete, the else branch below only requests the next buffer
            // and returns -1, without writing anything.
            if (!(mwfm.VideoCompleted && mwfm.AudioCompleted))
            {
                // frame arrived:
                last_frame = DateTime.Now;

                // in export mode we actually drive the muxer here:
                try
                {
                    if (writer != null)
                    {
                        // Audio path. When aprov is null there is no audio track and the sample is
                        // dropped.
                        if (type == SequentialFrameGrabber.BufferType.AudioSample)
                        {
                            // buffer this sample:
                            if (aprov != null)
                            {
                                // After video has finished, further audio is dropped and audio is
                                // marked complete, so the output audio does not run past the end
                                // of the video.
                                if (mwfm.VideoCompleted)
                                {
                                    mwfm.AudioCompleted = true;
                                }
                                else
                                {
                                    // With the shared grabber, audio at times outside valid
                                    // timeline regions is skipped. Replacement audio from agrabber
                                    // is always kept, because its offsets do not follow the source
                                    // timeline.
                                    if (!(agrabber == null && !Timeline.IsTimeValid(secs_offset)))
                                    {
                                        // only if aud grab == null
                                        if (agrabber == null && flushAudioBuffer)
                                        {
                                            // After a jump, the shared grabber may still deliver
                                            // audio from before the seek. The buffer is cleared
                                            // once, when the first sample at or after jumpToTime
                                            // arrives.
                                            if (secs_offset >= jumpToTime)
                                            {
                                                Trace.WriteLine("Audio flushed after jump", MediaWriter.TraceDescription);
                                                mwfm.ClearAudioBuffer();
                                                flushAudioBuffer = false;
                                            }
                                        }

                                        // BufferAudio returning false means the audio buffer is
                                        // full. Audio is then paused until the DoWork loop sees
                                        // the buffer below half capacity.
                                        if (!mwfm.BufferAudio(rgb24))
                                        {
                                            audioGrabberPaused = true;
                                        }

                                        // In audio-only export no video frames arrive, so progress
                                        // is reported from the audio offset.
                                        if (prov == null)
                                            ReportProgress(secs_offset);
                                    }

                                    // Audio is requested again right away unless it was just
                                    // paused, so the audio grabber keeps running until it is done.
                                    if (!audioGrabberPaused)
                                    {
                                        // audio grabber loops til done
                                        if (agrabber != null)
                                            agrabber.RequestNextAudioFrame();
										else grabber.RequestNextAudioFrame();
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Before a seek, everything buffered is flushed with
                            // WriteSamples(false, false). If video frames are still left, a second
                            // pass with the second argument true follows.
                            if (jumpRequired)
                            {
                                // write out remaining samples from the frame manager:
                                while (mwfm.WriteSamples(false, false)) ;
                                if (mwfm.BufferedVideoFrameCount > 0)
                                    while (mwfm.WriteSamples(false, true)) ;
                                // Clearing inValidRegion means the first invalid frame after the
                                // seek is treated as not yet inside a valid region.
                                inValidRegion = false;
                            }

                            // process jump:
                            if (jumpRequired)
                            {
                                // The jump restarts the grabber at jumpToTime through
                                // ResetGrabberToPoint on a new thread, so this callback returns
                                // without waiting for StartGrab.
                                jumpRequired = false;
                                grabber.RequestNextVideoFrame();

                                Trace.WriteLine("Perform jump to: " + jumpToTime, MediaWriter.TraceDescription);
                                Thread t = new Thread(new ParameterizedThreadStart(ResetGrabberToPoint));
                                t.Start(jumpToTime);
                            }
                            else if (secs_offset >= Timeline.End)
                            {
                                // Reaching Timeline.End completes both streams, which ends the
                                // DoWork polling loop.
                                retval = -1;
                                grabber.RequestNextVideoFrame();
                                mwfm.VideoCompleted = true;
                                mwfm.AudioCompleted = true;
                            }
                            else if (!Timeline.IsTimeValid(secs_offset))
                            {
                                // Before any valid frame has been seen (inValidRegion false), when
                                // the next valid time is ahead, frames are simply read in order.
                                // Leaving a valid region triggers a seek instead: with regions
                                // 0–10 and 20–30, a frame at 10.04 sets jumpToTime 20.
                                double jumpTo = Timeline.GetNextValidTime(secs_offset);
                                if (inValidRegion == false && jumpTo > secs_offset)
                                {
                                    grabber.RequestNextVideoFrame();
                                }
                                else if (jumpTo > 0)
                                {
                                    Trace.WriteLine("Require jump to: " + jumpTo, MediaWriter.TraceDescription);
                                    jumpToTime = jumpTo;
                                    jumpRequired = true;
                                    if (agrabber == null && aprov != null)
                                    {
                                        // With the shared grabber, a jump also schedules the audio
                                        // flush handled in the audio path.
                                        flushAudioBuffer = true;
                                    }
                                    grabber.RequestNextVideoFrame();
                                }
                            }
                            else
                            {
                                // A valid frame sets inValidRegion and converts its source time to
                                // edited time. The resized bitmap goes to ProcessNewFrame, and
                                // m_pEditedFrame is buffered at the converted time.
                                inValidRegion = true;
                                // this returns the time in the TimelineManipulator's virtual edited time
                                m_currentTime = Timeline.ConvertTime(secs_offset, TimeConversion.RealToVirtual);

                                // use base ProcessNewFrame which just does standard resolution conversion/PAR
                                // there is scope here for the override to add effects to the playing image:
                                Bitmap bmp = ResizeForPAR(rgb24);
                                ProcessNewFrame(bmp, OutputSize, true);
                                
                                // buffer the current processed frame:
                                bool sampleBuffered = mwfm.BufferVideoSample(m_currentTime, m_pEditedFrame);

                                // Progress is reported in edited time, so ReportProgress compares
                                // it with Timeline.TotalDuration.
                                ReportProgress(m_currentTime);

                                try
                                {
                                    // Video pauses only when its buffer is at capacity and audio
                                    // is not paused. While audio is paused, video keeps being
                                    // requested even with a full buffer.
                                    if (!(audioGrabberPaused || mwfm.BufferedVideoFrameCount < mwfm.BufferedVideoFrameCapacity))
                                    {
                                        videoGrabberPaused = true;
                                    }
                                    else
                                    {
                                        grabber.RequestNextVideoFrame();
                                    }
                                }
                                catch
                                {
                                    // error out
                                    grabber.RequestNextVideoFrame();
                                    // A failure here still requests the next frame, so the grabber
                                    // does not stall, and returns -1.
                                    retval = -1;
                                }
                            }
                        }
                    }
                }
                catch { }
                finally
                {
                    // write out buffered frames:
                    try
                    {
                        while (mwfm.WriteSamples(false, false)) ;
                    }
                    catch
                    {
                        // Every callback ends by draining what it can. Only a failure in this
                        // drain is returned as -1, because exceptions in the body above are caught
                        // and ignored.
                        retval = -1;
                    }
                }
            }
            else
            {
                // After completion, the next buffer of the same kind is still requested so the
                // grabber can run to its end, and -1 is returned.
                if (type == SequentialFrameGrabber.BufferType.VideoSample)
                {
                    grabber.RequestNextVideoFrame();
                }
                else if (agrabber == null)
                    grabber.RequestNextAudioFrame();
				else agrabber.RequestNextAudioFrame();
                retval = -1;
            }
            return retval;
        }

        /// <summary>
        /// Calback for export process:
        /// </summary>
        private void ReportProgress(double time)
        {
            // The percentage is time over TotalDuration: 15 s of 60 gives 25. The first report at
            // 50% or more saves a copy of m_pEditedFrame scaled to TargetSize, and the value sent
            // to the worker is clamped to 0–100. All exceptions are swallowed, so a failed report
            // never stops the export.
            try
            {
                int pct = (int)((time / Timeline.TotalDuration) * 100);
                if (pct >= 50 && m_mru_thumbnail == null)
                {
                    // m_mru_thumbnail is cleared at the start of each export, so this copy is
                    // taken at most once per export.
                    m_mru_thumbnail = new Bitmap(m_pEditedFrame, TargetSize);
                }

                // Get the BackgroundWorker that raised this event.
                if (worker != null && worker.WorkerReportsProgress)
                {
                    pct = Math.Min(100, pct);
                    pct = Math.Max(0, pct);
                    worker.ReportProgress(pct);
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs on the thread started for a jump. pos must be a boxed double, and any failure,
        /// including a failed cast or StartGrab error, is ignored.
        /// </summary>
        public void ResetGrabberToPoint(object pos)
        {
            try
            {
                m_bGrabberRunning = true;
                grabber.StartGrab((double)pos);
            }
            catch { }
        }

        /// <summary>
        /// The logo is drawn when ForceTubeWizLogo is set, or when IsTubeWiz is set and
        /// SafeGetIsTubeWizLicensed returns false. It is placed at the top of the right half of the
        /// frame with an 8 px right margin: a 640-wide frame puts it at x 320 with width 312.
        /// </summary>
        private void ApplyTubeWizLogo(Bitmap bmp)
        {
            bool isDominantOffline = true;
            if (IsTubeWiz)
            {
                isDominantOffline = SafeGetIsTubeWizLicensed();
            }
            if (!isDominantOffline || ForceTubeWizLogo)
            {
                using (Graphics e = Graphics.FromImage(bmp))
                {
                    float twLogoX = m_FRAME_WIDTH / 2;
                    float twLogoWidth = m_FRAME_WIDTH - twLogoX - 8;
                    PointF pt = new PointF(twLogoX, 0);
                    DrawTubeWizLogo(e, pt, twLogoWidth);
                }
            }
        }
        
        /// <summary>
        /// The logo image is loaded once and cached in m_cachedTWLogo. If loading returns null, the
        /// lookup is retried on the next call. Height keeps the image's aspect ratio: a 400×100
        /// logo drawn 312 wide is 78 high. Drawing errors are ignored.
        /// </summary>
        private void DrawTubeWizLogo(Graphics g, PointF pt, float width)
        {
            try
            {
                if (m_cachedTWLogo == null)
                {
                    m_cachedTWLogo = UIBase.ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage(@"Images.Logos.twov.png");
                }
                if (m_cachedTWLogo != null)
                {
                    float aspect = (float)m_cachedTWLogo.Height / m_cachedTWLogo.Width;
                    g.DrawImage(m_cachedTWLogo, pt.X, pt.Y, width, width * aspect);
                }
            }
            catch { }
        }

        /// <summary>
        /// Gets the last export frame to be used for export progress as an image
        /// </summary>
        public Image MRUThumbnail
        {
            // Null until an export passes 50% progress, and cleared again when the next export
            // starts.
            get
            {
                return m_mru_thumbnail;
            }
        }

        /// <summary>
        /// Builds the report info for the control's current FilePath.
        /// </summary>
        public object GetSourceVideoInfoForReport()
        {
            return GetVideoInfoForReport(this.FilePath);
        }

        /// <summary>
        /// Loads Interfaces.dll from the startup folder and creates its VideoFileInformation type
        /// by reflection, so the result is returned as object. The VideoFileInfo property is set to
        /// "Source: " plus the file properties text. Any failure, or missing file properties,
        /// returns null.
        /// </summary>
        public static object GetVideoInfoForReport(string path)
        {
            try
            {
                string dllPath = Path.Combine(Application.StartupPath, "Interfaces.dll");
                Assembly ass = Assembly.LoadFile(dllPath);
                if (ass != null)
                {
                    MediaCore.MediaPlayer.VideoFileInfo vfi = MediaCore.MediaPlayer.GetFileProperties(path);
                    if (vfi != null)
                    {
                        Type vfiType = ass.GetType("Solvavio.Interfaces.VideoFileInformation");
                        object o = Activator.CreateInstance(vfiType);

                        PropertyInfo pi = vfiType.GetProperty("VideoFileInfo");
                        pi.SetValue(o, "Source: " + vfi.ToString(), null);

                        return o;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Appends two newlines, "Trace:" and the trace text to the VideoFileInfo string already
        /// stored on vfi. A null vfi, or any reflection failure, leaves it unchanged.
        /// </summary>
        private void SetVideoInfoTrace(object vfi, string trace)
        {
            try
            {
                string dllPath = Path.Combine(Application.StartupPath, "Interfaces.dll");
                Assembly ass = Assembly.LoadFile(dllPath);
                if (ass != null)
                {
                    if (vfi != null)
                    {
                        Type t = ass.GetType("Solvavio.Interfaces.VideoFileInformation");
                        PropertyInfo pi = t.GetProperty("VideoFileInfo");
                        string nval = ((string)pi.GetValue(vfi, null)) + Environment.NewLine + Environment.NewLine
                            + "Trace:" + trace;
                        pi.SetValue(vfi, nval, null);
                    }
                }
            }
            catch { }
        }
        #endregion

        
        #region Component Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer component container only on an explicit dispose, before the
            // base control's own cleanup.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            // 
            // NewSolvavioEditControl
            // 
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "NewSolvavioEditControl";
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.NewSolvavioEditControl_MouseMove);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.NewSolvavioEditControl_MouseDown);
            this.Resize += new System.EventHandler(this.DFaceControl_Resize);
            this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.NewSolvavioEditControl_MouseUp);
            this.ResumeLayout(false);

        }
        #endregion


        /// <summary>
        /// The export sets this true while it runs and false in its finally block.
        /// </summary>
        public bool IsBlurVisible
        {
            get
            {
                return m_bBlurVisible;
            }

            set
            {
                m_bBlurVisible = value;
            }
        }

        /// <summary>
        /// Reads and writes blurFactor directly, with no range check.
        /// </summary>
        public int DFaceBlurStrength
        {
            get
            {
                return blurFactor;
            }
            set
            {
                blurFactor = value;
            }
        }

    }
}
