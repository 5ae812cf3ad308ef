/*
 * Drives RTSPClient and RTSPPlayer against an in-process RtspServer.Server on loopback, which
 * serves a clip ffmpeg generates into a temporary folder for each fixture. Client tests collect
 * frames, raised from other threads, into locked lists. Those frames are then checked byte for
 * byte against what the server reports it sent, and the server's list of received RTSP methods is
 * checked in order. Player tests give RTSPPlayer a hand-built MP4V media type and check either the
 * raw compressed frames or the decoded RGB24 output against ffmpeg's own decode of the clip.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using DirectShowLib;
using MediaCore;
using Xunit;

// RTSPClient, RTSPPlayer and StreamPlayer against the RTSP stand-in (stubs/RtspServer) on
// 127.0.0.1, streaming a clip made here with ffmpeg: 2 s of testsrc, 160x120 at 10 fps, with a
// 440 Hz tone. The stand-in sends it as MPEG-4 Part 2 video and L16/8000/1 audio.
public class RtspTests : IClassFixture<RtspTests.Clip>
{
    public class Clip : IDisposable
    {
        /// <summary>
        /// The GUID gives every run its own folder, so runs cannot collide.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "RtspTests-" + Guid.NewGuid().ToString("N"));
        public readonly string Path_;
        public Clip()
        {
            Directory.CreateDirectory(Dir);
            Path_ = Path.Combine(Dir, "clip.avi");
            TestResources.Run("ffmpeg", "-v error -f lavfi -i testsrc=size=160x120:rate=10:duration=2 -f lavfi -i sine=frequency=440:sample_rate=8000:duration=2 -c:v mjpeg -q:v 2 -c:a pcm_s16le " + Path_);
        }
        public void Dispose() { Directory.Delete(Dir, true); }
    }

    /// <summary>
    /// The URL carries no port: client tests pass the port to Start separately, while player tests
    /// build a URL that includes it.
    /// </summary>
    const string Url = "rtsp://127.0.0.1/live";
    readonly string clip;
    public RtspTests(Clip c) { clip = c.Path_; }

    static bool WaitFor(Func<bool> done, int ms)
    {
        var sw = Stopwatch.StartNew();
        while (!done() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
        return done();
    }

    /// <summary>
    /// The list is locked because event handlers add to it from other threads.
    /// </summary>
    static int Count(List<byte[]> list) { lock (list) return list.Count; }

    /// <summary>
    /// Binding to port 0 makes the system pick a free port, and the listener stops before the port
    /// is returned. The port is therefore closed, so nothing answers until a server is started on
    /// it.
    /// </summary>
    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// With port 0 the server picks its own port, and the tests read it back from server.Port.
    /// </summary>
    RtspServer.Server Serve(int port = 0)
    {
        var server = new RtspServer.Server(clip, port);
        server.Start();
        return server;
    }

    /// <summary>
    /// Finds the first MPEG-4 VOP start code, 00 00 01 B6, and reads vop_coding_type from the top
    /// two bits of the next byte, where 0 means intra. For example, a next byte of 0x10 gives 0 and
    /// returns true, and 0x50 gives 1 and returns false. A frame with no start code returns false.
    /// </summary>
    static bool IsIVop(byte[] f)
    {
        for (int i = 3; i + 1 < f.Length; i++)
            if (f[i] == 0xB6 && f[i - 1] == 1 && f[i - 2] == 0 && f[i - 3] == 0)
                return f[i + 1] >> 6 == 0;
        return false;
    }

    /// <summary>The GSSF type for MPEG-4 Part 2 ('MP4V') video of the given size.</summary>
    static AMMediaType Mp4v(int width, int height)
    {
        const int fourcc = 0x5634504D; // 'MP4V'
        // AvgTimePerFrame is in 100 ns units, so 1,000,000 is 0.1 s, or 10 fps.
        var v = new VideoInfoHeader { AvgTimePerFrame = 1000000 };
        v.BmiHeader.Size = Marshal.SizeOf(typeof(BitmapInfoHeader));
        v.BmiHeader.Width = width;
        v.BmiHeader.Height = height;
        v.BmiHeader.Planes = 1;
        v.BmiHeader.BitCount = 24;
        v.BmiHeader.Compression = fourcc;
        var mt = new AMMediaType
        {
            majorType = DirectShowLib.MediaType.Video,
            subType = new Guid(fourcc, 0, 0x10, 0x80, 0, 0, 0xAA, 0, 0x38, 0x9B, 0x71),
            formatType = FormatType.VideoInfo,
            formatSize = Marshal.SizeOf(v),
        };
        // The format block is held in CoTaskMem memory that the returned type points to.
        mt.formatPtr = Marshal.AllocCoTaskMem(mt.formatSize);
        Marshal.StructureToPtr(v, mt.formatPtr, false);
        return mt;
    }

    [Fact]
    public void Client_RaisesVideoFrames_AndDisconnectTearsDown()
    {
        var frames = new List<byte[]>();
        using (var server = Serve())
        using (var client = new RTSPClient())
        {
            client.VideoFrameReceived += d => { lock (frames) frames.Add(d); };
            // With the third argument false, the server sees a single SETUP (see 508); with true
            // it sees two (see 528).
            Assert.True(client.Start(Url, server.Port, false));
            Assert.True(WaitFor(() => Count(frames) >= 5, 10000));
            Assert.Equal(RTSPClient.ConnectionStatus.Connected, client.Status);
            // Video timestamps use a 90000 Hz clock.
            Assert.Equal(90000u, client.VideoTimescale);
            lock (frames)
                foreach (byte[] f in frames)
                    Assert.Contains(server.VideoFrames, s => s.SequenceEqual(f)); // whole frames of the stream

            client.Disconnect();
            // This is checked as soon as Disconnect returns, so the TEARDOWN has already reached
            // the server by then.
            Assert.Equal(new[] { "OPTIONS", "DESCRIBE", "SETUP", "PLAY", "TEARDOWN" }, server.Methods);
            Assert.Equal(RTSPClient.ConnectionStatus.Closed, client.Status);
            // An unchanged packet count 400 ms later shows the server stopped sending after the
            // teardown.
            long sent = server.VideoPackets;
            Thread.Sleep(400);
            Assert.Equal(sent, server.VideoPackets);
        }
    }

    [Fact]
    public void Client_WithAudio_RaisesAudioFrames()
    {
        var audio = new List<byte[]>();
        var video = new List<byte[]>();
        using (var server = Serve())
        using (var client = new RTSPClient())
        {
            client.AudioFrameReceived += d => { lock (audio) audio.Add(d); };
            client.VideoFrameReceived += d => { lock (video) video.Add(d); };
            Assert.True(client.Start(Url, server.Port, true));
            Assert.True(WaitFor(() => Count(audio) >= 10 && Count(video) >= 2, 10000));
            Assert.Equal(new[] { "OPTIONS", "DESCRIBE", "SETUP", "SETUP", "PLAY" }, server.Methods);
            Assert.Equal(16u, client.AudioBitsPerSample);
            Assert.Equal(8000u, client.AudioTimescale);
            Assert.Equal(1u, client.AudioChannels);
            lock (audio)
                foreach (byte[] a in audio)
                {
                    Assert.Equal(RtspServer.Server.AudioPacketBytes, a.Length);
                    // Each audio payload must equal one aligned, packet-sized slice of
                    // server.Audio. The integer division leaves out a trailing partial slice.
                    Assert.Contains(Enumerable.Range(0, server.Audio.Length / a.Length),
                        i => server.Audio.Skip(i * a.Length).Take(a.Length).SequenceEqual(a));
                }
            client.Disconnect();
            long sent = server.AudioPackets;
            Thread.Sleep(400);
            Assert.Equal(sent, server.AudioPackets);
        }
    }

    [Fact]
    public void Client_NoServer_ReconnectsOnceServerStarts()
    {
        int port = FreePort();
        var frames = new List<byte[]>();
        using (var client = new RTSPClient())
        {
            client.VideoFrameReceived += d => { lock (frames) frames.Add(d); };
            Assert.True(client.Start(Url, port, false)); // the handshake runs on its own thread
            // With nothing listening on the port, the status must reach Failed within 5 s.
            Assert.True(WaitFor(() => client.Status == RTSPClient.ConnectionStatus.Failed, 5000));
            using (var server = Serve(port))
            {
                // The health check retries a failed connection every 10 s.
                Assert.True(WaitFor(() => Count(frames) > 0 && client.Status == RTSPClient.ConnectionStatus.Connected, 15000));
                Assert.Equal(RTSPClient.ConnectionStatus.Connected, client.Status);
                client.Disconnect();
            }
        }
    }

    [Fact]
    public void Client_UrlWithoutPath_DoesNotStart()
    {
        using (var client = new RTSPClient())
        {
            // A URL with no path makes Start return false, and the status stays Closed.
            Assert.False(client.Start("rtsp://127.0.0.1", FreePort(), false));
            Assert.Equal(RTSPClient.ConnectionStatus.Closed, client.Status);
        }
    }

    [Fact]
    public void Player_RaisesCompressedFramesFromFirstIVop()
    {
        var frames = new List<byte[]>();
        using (var server = Serve())
        using (var player = new RTSPPlayer("rtsp://127.0.0.1:" + server.Port + "/live", Mp4v(160, 120)))
        {
            player.OnCompressedVideoFrame += d => { lock (frames) frames.Add(d); };
            player.StartStream();
            Assert.True(WaitFor(() => Count(frames) >= 5, 10000));
            lock (frames)
            {
                // The first frame raised must be an I-VOP, which means earlier frames were held
                // back. The second must be a whole frame the server sent.
                Assert.True(IsIVop(frames[0]));
                Assert.Contains(server.VideoFrames, s => s.SequenceEqual(frames[1]));
            }
            player.StopStream();
            // StopStream must end the session with a TEARDOWN.
            Assert.Equal("TEARDOWN", server.Methods.Last());
        }
    }

    [Fact]
    public void Player_PlaysIntoControl()
    {
        // The row stride is rounded up to a multiple of 4: 160*3 = 480 is already aligned, so
        // stride is 480 and size is 57600.
        int stride = (160 * 3 + 3) & ~3, size = stride * 120;
        // ffmpeg's own decode of the clip, bottom-up BGR rows as the renderer gives them
        byte[] all = TestResources.Run("ffmpeg", "-v error -i " + clip + " -vf vflip -pix_fmt bgr24 -f rawvideo -");
        var rgb = new List<byte[]>();
        using (var server = Serve())
        using (var player = new RTSPPlayer("rtsp://127.0.0.1:" + server.Port + "/live", Mp4v(160, 120)))
        using (var control = new Control { Size = new System.Drawing.Size(160, 120) })
        {
            player.OnRGB24Frame += d => { lock (rgb) rgb.Add(d); };
            player.StartPlayback(control);
            Assert.True(WaitFor(() => Count(rgb) >= 3, 15000));
            player.StopPlayback();
            lock (rgb)
                foreach (byte[] frame in rgb)
                {
                    Assert.Equal(size, frame.Length);
                    double best = double.MaxValue;
                    // It is not known which clip frame playback began on, so each received frame
                    // is compared with every decoded frame and the smallest mean difference is
                    // kept.
                    for (int f = 0; f < all.Length / size; f++)
                    {
                        long diff = 0;
                        for (int i = 0; i < size; i++) diff += Math.Abs(all[f * size + i] - frame[i]);
                        best = Math.Min(best, (double)diff / size);
                    }
                    Assert.InRange(best, 0, 8); // one of the clip's frames, through MPEG-4 and back
                }
        }
    }
}
