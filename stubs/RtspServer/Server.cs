// Stands in for a camera or stream server, which cannot be had here: a small RTSP server on
// 127.0.0.1 that streams a clip it is given, looped, to the client's UDP ports until TEARDOWN.
// ffmpeg turns the clip into the payloads RTSPClient reads from the SDP: an MPEG-4 Part 2
// elementary stream (MP4V-ES, RFC 3016, payload type 96, 90 kHz clock) and 16-bit big-endian mono
// PCM at 8000 Hz (L16/8000/1, payload type 97). RTSPClient hands on everything buffered at each RTP
// marker, so a video frame goes out in packets of up to 1400 bytes with the last one marked, and
// each 20 ms audio packet is marked. Requests may end lines with CRLF or LF (RTSPClient sends
// Environment.NewLine). One session per connection: it stops sending at TEARDOWN or when the
// connection closes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RtspServer
{
    public sealed class Server : IDisposable
    {
        public const int AudioRate = 8000, AudioPacketBytes = AudioRate / 50 * 2, MaxPayload = 1400;

        private readonly string m_clip;
        private readonly int m_port;
        private TcpListener m_listener;
        private Thread m_accept;
        private volatile bool m_stop;
        private readonly List<Session> m_sessions = new List<Session>();
        private readonly List<string> m_methods = new List<string>();
        private long m_videoPackets, m_audioPackets;

        /// <summary>Port 0 takes any free port; Port then tells which.</summary>
        public Server(string clip, int port = 0)
        {
            m_clip = clip;
            m_port = port;
        }

        public int Port { get; private set; }
        public double Fps { get; private set; }
        /// <summary>The clip's MPEG-4 frames, each as RTSPClient should hand it on.</summary>
        public List<byte[]> VideoFrames { get; private set; }
        /// <summary>The clip's audio, L16 (big-endian); empty when the clip has none.</summary>
        public byte[] Audio { get; private set; }
        public long VideoPackets { get { return Interlocked.Read(ref m_videoPackets); } }
        public long AudioPackets { get { return Interlocked.Read(ref m_audioPackets); } }
        /// <summary>The methods of the requests received, in order.</summary>
        public string[] Methods { get { lock (m_methods) return m_methods.ToArray(); } }

        /// <summary>Makes the streams with ffmpeg, then listens on 127.0.0.1.</summary>
        public void Start()
        {
            string rate = Encoding.ASCII.GetString(Run("ffprobe", "-v error -select_streams v:0 -show_entries stream=avg_frame_rate -of csv=p=0 " + Q(m_clip))).Trim();
            string[] r = rate.Split('/');
            Fps = r.Length == 2 && double.Parse(r[1], CultureInfo.InvariantCulture) > 0
                ? double.Parse(r[0], CultureInfo.InvariantCulture) / double.Parse(r[1], CultureInfo.InvariantCulture) : 25;
            // No B-frames, so frames go out in decoding order; an I-VOP (with its VOL header) each second.
            VideoFrames = Split(Run("ffmpeg", "-v error -nostdin -i " + Q(m_clip) + " -map 0:v:0 -c:v mpeg4 -bf 0 -g "
                + Math.Max(1, (int)Math.Round(Fps)) + " -f m4v -"));
            if (VideoFrames.Count == 0) throw new InvalidDataException("No video in " + m_clip);
            Audio = Run("ffmpeg", "-v error -nostdin -i " + Q(m_clip) + " -map 0:a:0? -ac 1 -ar " + AudioRate + " -f s16be -");
            m_stop = false;
            m_listener = new TcpListener(IPAddress.Loopback, m_port);
            m_listener.Start();
            Port = ((IPEndPoint)m_listener.LocalEndpoint).Port;
            m_accept = new Thread(Accept) { IsBackground = true, Name = "RTSP stand-in" };
            m_accept.Start();
        }

        public void Stop()
        {
            m_stop = true;
            if (m_listener != null) m_listener.Stop();
            lock (m_sessions)
                foreach (Session s in m_sessions) s.Close();
            if (m_accept != null) m_accept.Join(2000);
        }

        public void Dispose() { Stop(); }

        private void Accept()
        {
            try
            {
                while (!m_stop)
                {
                    var s = new Session(this, m_listener.AcceptTcpClient());
                    lock (m_sessions) m_sessions.Add(s);
                    new Thread(s.Serve) { IsBackground = true, Name = "RTSP stand-in session" }.Start();
                }
            }
            catch { } // the listener was stopped
        }

        /// <summary>Cuts the elementary stream after each VOP: headers (VOS, VOL, GOV) go with the VOP that follows them.</summary>
        private static List<byte[]> Split(byte[] es)
        {
            var frames = new List<byte[]>();
            int start = 0;
            bool vop = false;
            for (int i = 0; i + 3 < es.Length; i++)
            {
                if (es[i] != 0 || es[i + 1] != 0 || es[i + 2] != 1) continue;
                if (vop)
                {
                    frames.Add(Slice(es, start, i));
                    start = i;
                }
                vop = es[i + 3] == 0xB6;
                i += 3;
            }
            if (start < es.Length) frames.Add(Slice(es, start, es.Length));
            return frames;
        }

        private static byte[] Slice(byte[] a, int from, int to)
        {
            var b = new byte[to - from];
            Buffer.BlockCopy(a, from, b, 0, b.Length);
            return b;
        }

        private static string Q(string path) { return "\"" + path.Replace("\"", "\\\"") + "\""; }

        private static byte[] Run(string exe, string args)
        {
            using (var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true }))
            using (var o = new MemoryStream())
            {
                p.StandardOutput.BaseStream.CopyTo(o);
                p.WaitForExit();
                return o.ToArray();
            }
        }

        /// <summary>One client connection: its requests, and the RTP it is sent after PLAY.</summary>
        private sealed class Session
        {
            private readonly Server m_server;
            private readonly TcpClient m_tcp;
            private readonly string m_id = new Random().Next(0x10000000, int.MaxValue).ToString("X8");
            private readonly Track m_video = new Track { Type = 96 }, m_audio = new Track { Type = 97 };
            private Thread m_sender;
            private volatile bool m_playing;

            private sealed class Track
            {
                public int Type;
                public UdpClient Rtp, Rtcp;
                public IPEndPoint To;
                public ushort Seq;
                public uint Ssrc = (uint)new Random(Guid.NewGuid().GetHashCode()).Next();
            }

            public Session(Server server, TcpClient tcp) { m_server = server; m_tcp = tcp; }

            public void Close()
            {
                Pause();
                try { m_tcp.Close(); } catch { }
                foreach (Track t in new[] { m_video, m_audio })
                {
                    if (t.Rtp != null) t.Rtp.Close();
                    if (t.Rtcp != null) t.Rtcp.Close();
                }
            }

            public void Serve()
            {
                var text = new StringBuilder();
                var buf = new byte[4096];
                try
                {
                    NetworkStream ns = m_tcp.GetStream();
                    int n;
                    // A request ends at the first blank line, and a body announced by
                    // Content-Length is not read as RFC 2326 provides, so any body would be parsed
                    // as the next request.
                    while (!m_server.m_stop && (n = ns.Read(buf, 0, buf.Length)) > 0)
                    {
                        text.Append(Encoding.ASCII.GetString(buf, 0, n));
                        string all = text.ToString().Replace("\r\n", "\n");
                        int end;
                        while ((end = all.IndexOf("\n\n", StringComparison.Ordinal)) >= 0)
                        {
                            byte[] reply = Encoding.ASCII.GetBytes(Handle(all.Substring(0, end).Split('\n')));
                            ns.Write(reply, 0, reply.Length); // one write: RTSPClient reads what has arrived
                            all = all.Substring(end + 2);
                        }
                        text.Clear().Append(all);
                    }
                }
                catch { }
                finally
                {
                    Close();
                    lock (m_server.m_sessions) m_server.m_sessions.Remove(this);
                }
            }

            private string Handle(string[] lines)
            {
                string[] first = lines[0].Split(' ');
                // The Session header is never checked, so every request on the connection acts on
                // this session. An RFC 2326 server answers an unknown session with 454 Session Not
                // Found.
                string method = first[0], url = first.Length > 1 ? first[1] : "", cseq = Header(lines, "CSeq");
                lock (m_server.m_methods) m_server.m_methods.Add(method);
                bool audio = m_server.Audio.Length >= AudioPacketBytes;
                switch (method)
                {
                    case "OPTIONS":
                        // PAUSE, GET_PARAMETER and other methods get 501. TEARDOWN only stops
                        // sending: the session and its UDP sockets stay, and a later PLAY starts
                        // again from the clip's first frame, whereas under RFC 2326 TEARDOWN ends
                        // the session.
                        return Reply("200 OK", cseq, "Public: OPTIONS, DESCRIBE, SETUP, PLAY, TEARDOWN\r\n", "");
                    case "DESCRIBE":
                        string sdp = "v=0\r\no=- " + m_id + " 1 IN IP4 127.0.0.1\r\ns=RTSP stand-in\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\na=control:*\r\n"
                            + "m=video 0 RTP/AVP 96\r\na=rtpmap:96 MP4V-ES/90000\r\na=fmtp:96 profile-level-id=1;config=" + Config() + "\r\n"
                            + string.Format(CultureInfo.InvariantCulture, "a=framerate:{0}\r\n", m_server.Fps) + "a=control:video\r\n"
                            + (audio ? "m=audio 0 RTP/AVP 97\r\na=rtpmap:97 L16/" + AudioRate + "/1\r\na=control:audio\r\n" : "");
                        return Reply("200 OK", cseq, "Content-Base: " + url + "/\r\nContent-Type: application/sdp\r\n", sdp);
                    case "SETUP":
                        Track t = url.EndsWith("/audio") && audio ? m_audio : url.EndsWith("/video") ? m_video : null;
                        string ports = Header(lines, "Transport");
                        int at = ports == null ? -1 : ports.IndexOf("client_port=", StringComparison.Ordinal);
                        if (t == null || at < 0) return Reply(t == null ? "404 Not Found" : "461 Unsupported Transport", cseq, "", "");
                        string[] pair = ports.Substring(at + 12).Split(';')[0].Split('-');
                        IPAddress client = ((IPEndPoint)m_tcp.Client.RemoteEndPoint).Address;
                        t.To = new IPEndPoint(client, int.Parse(pair[0]));
                        // The RTCP socket is bound and advertised, but nothing is sent on it or
                        // read from it, so no sender reports go out as RFC 3550 expects of a
                        // sender.
                        t.Rtp = t.Rtp ?? new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
                        t.Rtcp = t.Rtcp ?? new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
                        // The timeout of 60 is advertised but never enforced; the session lasts
                        // until TEARDOWN or until the connection closes.
                        return Reply("200 OK", cseq, "Transport: RTP/AVP;unicast;client_port=" + pair[0] + "-" + (pair.Length > 1 ? pair[1] : pair[0])
                            + ";server_port=" + Port(t.Rtp) + "-" + Port(t.Rtcp) + ";ssrc=" + t.Ssrc.ToString("X8") + "\r\nSession: " + m_id + ";timeout=60\r\n", "");
                    case "PLAY":
                        if (m_video.To == null && m_audio.To == null) return Reply("455 Method Not Valid in This State", cseq, "", "");
                        if (!m_playing)
                        {
                            m_playing = true;
                            m_sender = new Thread(Send) { IsBackground = true, Name = "RTSP stand-in RTP" };
                            m_sender.Start();
                        }
                        // The reply carries no Range or RTP-Info header. Sequence numbers start at
                        // 0, and timestamps restart at 0 on every PLAY, rather than at the random
                        // values RFC 3550 advises.
                        return Reply("200 OK", cseq, "Session: " + m_id + "\r\n", "");
                    case "TEARDOWN":
                        Pause();
                        return Reply("200 OK", cseq, "Session: " + m_id + "\r\n", "");
                    default:
                        return Reply("501 Not Implemented", cseq, "", "");
                }
            }

            private void Pause()
            {
                m_playing = false;
                if (m_sender != null && m_sender != Thread.CurrentThread) m_sender.Join(2000);
            }

            private static int Port(UdpClient u) { return ((IPEndPoint)u.Client.LocalEndPoint).Port; }

            private static string Header(string[] lines, string name)
            {
                foreach (string l in lines)
                    if (l.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))
                        return l.Substring(name.Length + 1).Trim();
                return null;
            }

            private static string Reply(string status, string cseq, string headers, string body)
            {
                return "RTSP/1.0 " + status + "\r\nCSeq: " + cseq + "\r\n" + headers
                    + (body.Length > 0 ? "Content-Length: " + body.Length + "\r\n" : "") + "\r\n" + body;
            }

            /// <summary>The VOS/VO/VOL headers before the first GOV or VOP, in hex.</summary>
            private string Config()
            {
                byte[] f = m_server.VideoFrames[0];
                int end = 0;
                while (end + 3 < f.Length && !(f[end] == 0 && f[end + 1] == 0 && f[end + 2] == 1 && (f[end + 3] == 0xB3 || f[end + 3] == 0xB6))) end++;
                return BitConverter.ToString(f, 0, end).Replace("-", "");
            }

            /// <summary>Sends the clip from its start, looped, on the clock, until paused or closed.</summary>
            private void Send()
            {
                List<byte[]> frames = m_server.VideoFrames;
                byte[] pcm = m_server.Audio;
                double fps = m_server.Fps;
                var clock = Stopwatch.StartNew();
                long v = 0, a = 0;
                try
                {
                    while (m_playing)
                    {
                        double now = clock.Elapsed.TotalSeconds;
                        if (m_video.To != null && v / fps <= now)
                        {
                            byte[] f = frames[(int)(v % frames.Count)];
                            for (int off = 0; off < f.Length; off += MaxPayload)
                            {
                                int len = Math.Min(MaxPayload, f.Length - off);
                                Packet(m_video, f, off, len, off + len == f.Length, (uint)(v * 90000 / fps));
                                Interlocked.Increment(ref m_server.m_videoPackets);
                            }
                            v++;
                        }
                        else if (m_audio.To != null && a * 0.02 <= now)
                        {
                            int count = pcm.Length / AudioPacketBytes;
                            Packet(m_audio, pcm, (int)(a % count) * AudioPacketBytes, AudioPacketBytes, true, (uint)(a * AudioPacketBytes / 2));
                            Interlocked.Increment(ref m_server.m_audioPackets);
                            a++;
                        }
                        else
                            Thread.Sleep(2);
                    }
                }
                catch { } // the session was closed
            }

            private static void Packet(Track t, byte[] data, int offset, int length, bool marker, uint timestamp)
            {
                var p = new byte[12 + length];
                p[0] = 0x80; // RTP version 2
                p[1] = (byte)((marker ? 0x80 : 0) | t.Type);
                p[2] = (byte)(t.Seq >> 8);
                p[3] = (byte)t.Seq++;
                p[4] = (byte)(timestamp >> 24); p[5] = (byte)(timestamp >> 16); p[6] = (byte)(timestamp >> 8); p[7] = (byte)timestamp;
                p[8] = (byte)(t.Ssrc >> 24); p[9] = (byte)(t.Ssrc >> 16); p[10] = (byte)(t.Ssrc >> 8); p[11] = (byte)t.Ssrc;
                Buffer.BlockCopy(data, offset, p, 12, length);
                t.Rtp.Send(p, p.Length, t.To);
            }
        }
    }
}
