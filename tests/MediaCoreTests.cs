/*
 * Checks MediaCore's DirectShow reading, playback, frame grabbing and writing against clips that
 * ffmpeg generates into a temporary folder for each fixture. Frames are compared with ffmpeg's own
 * decode at the same time, as raw BGR bytes. The check allows a mean absolute difference of at
 * most 2 per byte, so codec rounding passes while a wrong frame or a wrong row order fails.
 * Players and grabbers are released in finally blocks or straight after use. WaitFor pumps Windows
 * messages while it polls, so notifications bound to a window can be delivered during the wait.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using DirectShowLib;
using MediaCore;
using Xunit;

// MediaCore over the DirectShow stand-in, on clips made here with ffmpeg: 2 s of testsrc at
// 10 fps with a 440 Hz tone (22050 Hz mono PCM), MJPEG in AVI; 160x120, and 150x120 whose rows
// need padding.
public class MediaCoreTests : IClassFixture<MediaCoreTests.Clips>
{
    /// <summary>
    /// xUnit creates one instance for the whole class and disposes it afterwards. Dispose deletes
    /// the folder recursively, which also removes files the tests add there, such as m4s2.avi and
    /// the writer outputs.
    /// </summary>
    public class Clips : IDisposable
    {
        /// <summary>
        /// The GUID gives each run its own folder, so concurrent or leftover runs cannot collide.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "MediaCoreTests-" + Guid.NewGuid().ToString("N"));
        public readonly string Clip, Odd, Large;
        public Clips()
        {
            Directory.CreateDirectory(Dir);
            Clip = Make(160);
            Odd = Make(150);
            Large = Make(640, 480);
        }
        /// <summary>
        /// The file is named by width alone. This works only because the three clips have different
        /// widths (160, 150 and 640).
        /// </summary>
        string Make(int width, int height = 120)
        {
            string path = Path.Combine(Dir, width + ".avi");
            TestResources.Run("ffmpeg", "-v error -f lavfi -i testsrc=size=" + width + "x" + height + ":rate=10:duration=2 -f lavfi -i sine=frequency=440:sample_rate=22050:duration=2 -c:v mjpeg -q:v 2 -c:a pcm_s16le " + path);
            return path;
        }
        public void Dispose() { Directory.Delete(Dir, true); }
    }

    readonly Clips c;
    public MediaCoreTests(Clips clips) { c = clips; }

    // ffmpeg's own decode of the frame at t: BGR rows, bottom-up as DirectShow gives them unless top-down.
    static byte[] Decode(string file, double t, bool topDown = false)
    {
        return TestResources.Run("ffmpeg", "-v error -ss " + t.ToString(System.Globalization.CultureInfo.InvariantCulture) + " -i " + file
            + " -frames:v 1" + (topDown ? "" : " -vf vflip") + " -pix_fmt bgr24 -f rawvideo -");
    }

    /// <summary>
    /// The lengths must match exactly, and then the mean per-byte difference must be at most 2. For
    /// a 160x120 frame that is 57600 bytes, so the summed difference may reach 115200.
    /// </summary>
    static void AssertClose(byte[] expected, byte[] actual)
    {
        Assert.Equal(expected.Length, actual.Length);
        long diff = 0;
        for (int i = 0; i < expected.Length; i++) diff += Math.Abs(expected[i] - actual[i]);
        Assert.InRange((double)diff / expected.Length, 0, 2);
    }

    /// <summary>
    /// Copies only Width*3 bytes from each locked row, which drops the bitmap's stride padding. The
    /// rows stay top-down, so the result matches a Decode made with topDown set. For the 150-wide
    /// clip the stride is 452 and 450 bytes are copied per row.
    /// </summary>
    static byte[] Rows(Bitmap bmp)
    {
        var rows = new byte[bmp.Width * 3 * bmp.Height];
        BitmapData bits = bmp.LockBits(new Rectangle(Point.Empty, bmp.Size), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        for (int y = 0; y < bmp.Height; y++)
            System.Runtime.InteropServices.Marshal.Copy(bits.Scan0 + y * bits.Stride, rows, y * bmp.Width * 3, bmp.Width * 3);
        bmp.UnlockBits(bits);
        return rows;
    }

    /// <summary>
    /// The condition is tested once more after the loop, so the result reflects the state at the
    /// deadline. A timeout returns false instead of throwing, and the caller asserts on it.
    /// </summary>
    static bool WaitFor(Func<bool> done, int ms = 20000)
    {
        var sw = Stopwatch.StartNew();
        while (!done() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
        return done();
    }

    [Fact]
    public void GetFilePropertiesReadsTheClip()
    {
        MediaPlayer.VideoFileInfo vfi = MediaPlayer.GetFileProperties(c.Clip);
        Assert.Equal(new Size(160, 120), vfi.Dimensions);
        Assert.Equal(2.0, vfi.Duration, 2);
        Assert.Equal(10.0, vfi.FrameRate);
        Assert.Equal(22050, vfi.AudioSampleRate);
        Assert.Equal(1, vfi.AudioChannels);
        // File holds only the file name, without the temporary folder.
        Assert.Equal("160.avi", vfi.File);
        Assert.StartsWith("MJPG {", vfi.VideoGUID);

        // An M4S2 clip's frame rate is measured from the spacing of its frames as the player opens it.
        string m4s2 = Path.Combine(c.Dir, "m4s2.avi");
        // The mpeg4 encoder is tagged M4S2, which gives this clip the FOURCC that the special
        // frame-rate path handles.
        TestResources.Run("ffmpeg", "-v error -f lavfi -i testsrc=size=160x120:rate=10:duration=2 -c:v mpeg4 -vtag M4S2 " + m4s2);
        using (var form = new Form())
        {
            var player = new MediaPlayer(m4s2, form.Handle, false);
            // At 10 fps the measured rate must land within 0.05 of 10.
            try { Assert.InRange(player.FrameRate, 9.95, 10.05); }
            finally { player.Release(); }
        }
    }

    [Fact]
    public void GetPreviewImageIsTheMiddleFrameUpright()
    {
        using (Bitmap bmp = MediaPlayer.GetPreviewImage(c.Clip))
        {
            Assert.Equal(new Size(160, 120), bmp.Size);
            // The middle of the 2 s clip is 1.0 s. The comparison uses top-down rows because Rows
            // reads the bitmap from its top row.
            AssertClose(Decode(c.Clip, 1.0, topDown: true), Rows(bmp));
        }
    }

    /// <summary>
    /// Requests one frame and waits up to 5 s for the updated flag. A timeout fails the test here.
    /// The frame time is read before the frame data.
    /// </summary>
    static double Grab(MediaPlayer player, out byte[] data)
    {
        player.RequestNewFrame();
        Assert.True(WaitFor(() => player.CurrentVideoFrameDataUpdated, 5000));
        double time = player.CurrentVideoFrameTime;
        data = player.CurrentVideoFrameData;
        return time;
    }

    [Fact]
    public void MediaPlayerSeeksPlaysAndPauses()
    {
        using (var form = new Form())
        {
            var player = new MediaPlayer(c.Clip, form.Handle, false);
            try
            {
                byte[] frame;
                player.RequestNewFrame();
                player.Position = 1.0;
                Assert.Equal(1.0, Grab(player, out frame), 3);
                AssertClose(Decode(c.Clip, 1.0), frame);

                player.Play();
                Thread.Sleep(500);
                // After 0.5 s of playback from 1.0 the position should be near 1.5. The range 1.2
                // to 1.9 allows for startup and scheduling delay.
                Assert.InRange(player.Position, 1.2, 1.9);

                // Paused (once a frame on its way has arrived), the graph hands over no frame until
                // a seek, and then one.
                player.Pause();
                Thread.Sleep(200);
                double held = player.Position;
                // The test clears the flag itself, so any frame that arrives later sets it and
                // fails the check.
                player.CurrentVideoFrameDataUpdated = false;
                player.RequestNewFrame();
                Thread.Sleep(300);
                Assert.Equal(held, player.Position);
                Assert.False(player.CurrentVideoFrameDataUpdated);
                // While the graph is paused, a seek lets exactly one frame through. The request
                // made after it, checked at 257, gets nothing.
                player.Position = 0.5;
                Assert.Equal(0.5, Grab(player, out frame), 3);
                player.RequestNewFrame();
                Thread.Sleep(300);
                Assert.False(player.CurrentVideoFrameDataUpdated);
            }
            finally { player.Release(); }
        }
    }

    [Fact]
    public void BasicFrameGrabberPadsRowsToTheCachedWidth()
    {
        var grabber = new BasicFrameGrabber(c.Odd);
        try
        {
            // The times go in descending order, so the second call seeks backwards on the same
            // grabber.
            foreach (double t in new[] { 1.0, 0.5 })
            {
                // 150 pixels wide is cached as 152: each 450-byte row lands at a 456-byte stride.
                byte[] decoded = Decode(c.Odd, t), expected = new byte[456 * 120];
                // Each 450-byte decoded row is copied into a 456-byte row, which leaves 6 zero
                // bytes at the end of every row. AssertClose compares the padding as well, so the
                // grabber's pad bytes must be close to zero on average.
                for (int y = 0; y < 120; y++) Buffer.BlockCopy(decoded, y * 450, expected, y * 456, 450);
                AssertClose(expected, grabber.GetFrameAtTime(t));
            }
        }
        finally { grabber.Release(); }
    }

    // As the editor asks for frames, a new grabber per call: the first frame is the one asked for
    // (the frame the graph starts with must not arrive in its place; five tries at 640x480, where
    // it did most times), and a time at or past the end gives the last frame (1.9 s).
    [Fact]
    public void BasicFrameGrabberGivesTheAskedFrameUpToTheEnd()
    {
        // Every time gets a fresh grabber. 2.0 lies past the last frame, which starts at 1.9
        // because the 20 frames at 10 fps start at 0.0, so Math.Min maps the expected decode to
        // 1.9.
        foreach (double t in new[] { 1.5, 1.5, 1.5, 1.5, 1.5, 2.0 })
        {
            var grabber = new BasicFrameGrabber(c.Large);
            byte[] frame = grabber.GetFrameAtTime(t);
            grabber.Release();
            AssertClose(Decode(c.Large, Math.Min(t, 1.9)), frame);
        }
    }

    class NotifyForm : Form
    {
        public int Notified;
        protected override void WndProc(ref Message m)
        {
            // Counts graph notifications that reach the form's window, so the test can require at
            // least one.
            if (m.Msg == 0x8001) Notified++; // WM_GRAPHNOTIFY
            base.WndProc(ref m);
        }
    }

    // Audio and video come interleaved in time order; a seek while running (at the 10th frame, to
    // 1.5 s) restarts both streams there.
    [Fact]
    public void SequentialFrameGrabberDeliversEverythingInOrderThenStops()
    {
        var frames = new List<double>();
        double last = -1;
        long audioBytes = 0;
        bool inOrder = true, runningMidway = false;
        using (var form = new NotifyForm())
        {
            var g = new SequentialFrameGrabber(c.Clip, SequentialFrameGrabber.GrabberType.AudioVideo, true, form.Handle);
            g.OnNewFrame += (type, t, data) =>
            {
                // The lock covers the shared order check, because callbacks may arrive on other
                // threads. inOrder turns false the first time a timestamp goes backwards. The jump
                // forward after the seek keeps the order.
                lock (frames) { inOrder &= t >= last; last = t; }
                if (type == SequentialFrameGrabber.BufferType.VideoSample)
                {
                    frames.Add(t);
                    if (frames.Count != 10) g.RequestNextVideoFrame(); // the 10th waits for the test
                }
                else
                {
                    audioBytes += data.Length;
                    // Each audio buffer immediately requests the next one, so audio runs freely
                    // while video waits for its requests.
                    g.RequestNextAudioFrame();
                }
                return 0;
            };
            g.StartGrab(0);
            // Ten video frames, 0.0 to 0.9, stall the video stream until the test resumes it.
            Assert.True(WaitFor(() => frames.Count == 10));
            runningMidway = g.IsRunning;
            // StartGrab(1.5) while running restarts both streams at 1.5 s. The following request
            // resumes the stalled video.
            g.StartGrab(1.5);
            g.RequestNextVideoFrame();
            // 15 frames means the ten before the seek plus 1.5, 1.6, 1.7, 1.8 and 1.9. The grabber
            // must also have stopped and posted at least one notification.
            Assert.True(WaitFor(() => frames.Count == 15 && !g.IsRunning && form.Notified > 0));
            EventCode code;
            IntPtr p1, p2;
            // With a zero timeout, GetEvent returns 0 only if an event is already queued, and the
            // first queued event must be Complete.
            Assert.Equal(0, g.MediaEvent.GetEvent(out code, out p1, out p2, 0));
            Assert.Equal(EventCode.Complete, code);
            g.Release();
        }
        Assert.True(inOrder);
        Assert.True(runningMidway);
        // Traced: i=9 gives 0.9, i=10 gives 1.5, and i=14 gives 1.9.
        for (int i = 0; i < 15; i++) Assert.Equal(i < 10 ? i / 10.0 : i / 10.0 + 0.5, frames[i], 3);
        // 1.5 s of audio × 22050 samples/s × 2 bytes per sample = 66150 bytes.
        Assert.Equal(1.5 * 22050 * 2, audioBytes); // 0-1 s and 1.5-2 s
    }

    [Theory]
    [InlineData(".avi", MediaWriter.OutputPreset.AVI_QT, "mjpeg,pcm_s16le")]
    [InlineData(".avi", MediaWriter.OutputPreset.DV2, "msmpeg4v2,pcm_s16le")]
    [InlineData(".wmv", MediaWriter.OutputPreset.WMV, "wmv2,wmav2")]
    [InlineData(".mkv", MediaWriter.OutputPreset.MKV, "mpeg4,mp3")]
    [InlineData(".mp4", MediaWriter.OutputPreset.MP4_I, "mpeg4,aac")]
    [InlineData(".flv", MediaWriter.OutputPreset.FLV, "flv1,mp3")]
    [InlineData(".wav", MediaWriter.OutputPreset.WAV, "pcm_s16le")]
    [InlineData(".mp3", MediaWriter.OutputPreset.MP3, "mp3")]
    public void MediaWriterWritesEachExportFormat(string ext, MediaWriter.OutputPreset preset, string codecs)
    {
        // A comma in codecs means the preset has a video stream listed first, followed by its
        // audio codec.
        bool video = codecs.Contains(",");
        string path = Path.Combine(c.Dir, preset + ext);
        // 16-bit mono PCM at 22050 Hz: 2 bytes per block and 44100 bytes per second.
        var wfx = new WaveFormatEx { wFormatTag = 1, nChannels = 1, nSamplesPerSec = 22050, wBitsPerSample = 16, nBlockAlign = 2, nAvgBytesPerSec = 44100 };
        var prov = video ? new MediaWriter.GenericSampleProvider("Video") : null;
        var aprov = new MediaWriter.GenericSampleProvider("Audio");
        // Audio-only presets get no video provider and no bitmap.
        var writer = new MediaWriter(10, prov, aprov, video ? new Bitmap(160, 120, PixelFormat.Format24bppRgb) : null, wfx, path, preset);
        var manager = new MediaWriterFrameManager(10, wfx.nAvgBytesPerSec, prov, aprov);
        writer.Start();
        using (var bmp = new Bitmap(160, 120, PixelFormat.Format24bppRgb))
            for (int i = 0; i < 20; i++)
            {
                // The red channel changes with every frame, so consecutive frames differ.
                using (Graphics g = Graphics.FromImage(bmp)) g.Clear(Color.FromArgb(i * 12, 80, 200));
                // 4410 bytes is 2205 samples, which is 0.1 s, the length of one video frame at 10
                // fps. Twenty iterations therefore give 2 s of each stream.
                var tone = new byte[4410];
                for (int s = 0; s < 2205; s++) BitConverter.GetBytes((short)(8000 * Math.Sin(s * 0.1254))).CopyTo(tone, 2 * s);
                manager.BufferVideoSample(i / 10.0, bmp);
                manager.BufferAudio(tone);
                // The loop repeats while WriteSamples returns true, so everything that can be
                // written now is written before the next frame is buffered.
                while (manager.WriteSamples(false, false)) { }
            }
        // Both streams are marked complete, and the final pass calls WriteSamples with its first
        // argument true until it returns false.
        manager.VideoCompleted = manager.AudioCompleted = true;
        while (manager.WriteSamples(true, false)) { }
        // Both providers are asked to stop before the writer is stopped and disposed.
        aprov.RequestStop = true;
        if (prov != null) prov.RequestStop = true;
        writer.Stop();
        writer.Dispose();

        // ffprobe lists each stream (codec[,width,height]), in the file's order, and then the duration.
        var info = new List<string>(System.Text.Encoding.ASCII.GetString(TestResources.Run("ffprobe", "-v error -show_entries format=duration:stream=codec_name,width,height -of csv=p=0 " + path))
            .Trim().Split('\n'));
        // The last output line is the duration, which must be between 1.9 and 2.15 s for 20 frames
        // at 10 fps.
        Assert.InRange(double.Parse(info[info.Count - 1], System.Globalization.CultureInfo.InvariantCulture), 1.9, 2.15);
        info.RemoveAt(info.Count - 1);
        // Both lists are sorted, so the order of streams in the file does not matter. Only the
        // video entry gets its width and height appended.
        info.Sort();
        var expected = new List<string>(codecs.Split(','));
        if (video) expected[0] += ",160,120";
        expected.Sort();
        Assert.Equal(expected, info);
    }
}
