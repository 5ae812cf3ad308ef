/*
 * Implements an RTSP client that negotiates a stream over TCP and receives its RTP media over UDP.
 * Start takes the host and port from the URL and launches a background handshake thread that sends
 * OPTIONS, DESCRIBE, SETUP (video, then audio if requested) and PLAY in that order, reading SDP
 * timescales and the server's UDP ports from the replies. Each SETUP has its own nested listener,
 * whose thread gathers RTP payloads until a marker bit and then raises the owner's
 * VideoFrameReceived or AudioFrameReceived event. The connection state in m_status is shared by
 * the handshake thread, the listeners and a 10-second timer that tears down and restarts a Failed
 * connection. Disconnect sends TEARDOWN, sets the stop flag and closes the socket and listeners.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Net;

namespace MediaCore
{
    /// <summary>
    /// Owns the RTSP control socket, up to two UDP listeners and a reconnection timer, so it must
    /// be disposed to stop the timer and the listener threads.
    /// </summary>
    public class RTSPClient : IDisposable
    {
        #region Members
        /// <summary>
        /// Handlers receive one complete frame: the concatenated RTP payloads up to and including
        /// the packet with the marker bit set.
        /// </summary>
        public delegate void FrameReceipt(byte[] data);
        /// <summary>
        /// Raised on the video listener's own thread while it holds its buffer lock, so a slow
        /// handler delays reading the next packets.
        /// </summary>
        public event FrameReceipt VideoFrameReceived;
        public event FrameReceipt AudioFrameReceived;

        /// <summary>
        /// Created during the handshake and disposed and set to null by Disconnect, so they are
        /// null whenever no session is set up.
        /// </summary>
        private UdpMediaListener videoListener = null;
        private UdpMediaListener audioListener = null;
        private Socket client = null;
        private Thread thread = null;
        /// <summary>
        /// Set by Disconnect and cleared by Start and HandshakeThread; WaitForResponse and
        /// ConnectionHealthCheck read it to tell a deliberate stop from a failure.
        /// </summary>
        private bool stopStreaming = false;
        private System.Threading.Timer reconnectionTimer = null;

        //state
        private string m_ip = null;
        /// <summary>
        /// Written by the handshake thread, by Disconnect (also from the timer thread) and by the
        /// video listener thread when its receive fails.
        /// </summary>
        private ConnectionStatus m_status = ConnectionStatus.Closed;

        //connection info
        private string m_sessionID = null;
        /// <summary>
        /// All four stay -1 until a SETUP reply has been parsed; the audio pair is only set when
        /// audio was requested.
        /// </summary>
        private int m_serverVideoStreamPort = -1;
        private int m_serverVideoMsgPort = -1;
        private int m_serverAudioStreamPort = -1;
        private int m_serverAudioMsgPort = -1;
        private string m_streamURL = null;
        private int m_port = -1;
        private bool m_includeAudio = false;

        //stream info
        private uint m_audioChannels = 0; 
        private uint m_audioBitsPerSample = 0;
        /// <summary>
        /// Defaults that HandshakeThread restores when the SDP has no usable rtpmap value.
        /// </summary>
        private uint m_videoTimescale = 90000;
        private uint m_audioTimescale = 32000;
        #endregion

        /// <summary>
        /// The timer fires at once and then every 10 s, even before Start; while the status is
        /// Closed the check does nothing.
        /// </summary>
        public RTSPClient()
        {
            //add a timer to perform connection check and maintenance provided by the client
            reconnectionTimer = new Timer(ConnectionHealthCheck, null, 0, 10000); //every 10s, check the connection
        }

        #region API
        /// <summary>
        /// Starts the RTSP Streaming Client using the default RTSP port
        /// </summary>
        /// <param name="streamURL"></param>
        public bool Start(string streamURL)
        {
            // 554 is the standard RTSP port; a port written in the URL still overrides it in the
            // three-argument overload.
            return Start(streamURL, 554, false);
        }
        /// <summary>
        /// Starts the RTSP Streaming Client using the default RTSP port
        /// </summary>
        /// <param name="streamURL"></param>
        /// <param name="includeAudio"></param>
        public bool Start(string streamURL, bool includeAudio)
        {
            return Start(streamURL, 554, includeAudio);
        }
        /// <summary>
        /// Starts the RTSP Streaming Client using port
        /// </summary>
        /// <param name="streamURL"></param>
        /// <param name="port"></param>
        /// <param name="includeAudio"></param>
        public bool Start(string streamURL, int port, bool includeAudio)
        {
            try
            {
                // Clears a stop left over from an earlier Disconnect, so that a restarted
                // handshake's replies are not reported as "Manually terminated".
                stopStreaming = false; //reset the state
                m_port = port;
                m_streamURL = streamURL;
                int startIndex = streamURL.IndexOf("rtsp://") + "rtsp://".Length;

                int endIndex = streamURL.IndexOf('/', startIndex);
                this.m_ip = streamURL.Substring(startIndex, endIndex - startIndex);
                // A port in the URL (rtsp://host:port/path) is the server's; it is not part of the host.
                int colon = m_ip.IndexOf(':');
                if (colon >= 0)
                {
                    m_port = Int32.Parse(m_ip.Substring(colon + 1));
                    m_ip = m_ip.Substring(0, colon);
                }
                m_includeAudio = includeAudio;
                // Connect only starts a thread and returns, so true means the handshake was
                // launched, not that it succeeded; callers must watch Status.
                Connect();
                return true;
            }
            catch
            {
            }
            // Reached only when parsing the URL or starting the handshake threw.
            return false;
        }
        /// <summary>
        /// Stops the RTSP Streaming Client
        /// </summary>
        public void Stop()
        {
            // Any exception from Disconnect is swallowed, so Stop never throws.
            try
            {
                Disconnect();
            }
            catch { }
        }
        #endregion

        #region Properties
        /// <summary>
        /// Connecting during the handshake, Connected once the PLAY reply arrives, Failed after a
        /// handshake error or a video receive error, Closed after Disconnect.
        /// </summary>
        public ConnectionStatus Status
        {
            get { return m_status; }
        }
        /// <summary>
        /// The total number of AudioChannels of this streaming resource
        /// </summary>
        public uint AudioChannels
        {
            // Stays 0 until a handshake has read the audio rtpmap or filled in defaults; the
            // timescales start at their defaults instead.
            get { return m_audioChannels; }
        }
        /// <summary>
        /// The total number of AudioBitsPerSample of this streaming resource
        /// </summary>
        public uint AudioBitsPerSample
        {
            get { return m_audioBitsPerSample; }
        }
        /// <summary>
        /// The total number of TimeUnits per Second in the Video Channel
        /// </summary>
        public uint VideoTimescale 
        {
            get { return m_videoTimescale; }
        }
        /// <summary>
        /// The total number of TimeUnits per Second in the Audio Channel
        /// </summary>
        public uint AudioTimescale 
        {
            get { return m_audioTimescale; }
        }
        #endregion

        #region Handshake/Setup
        /// <summary>
        /// Connects to the server, exchanges all info and sends the PLAY request
        /// </summary>
        void Connect()
        {
            // The thread reference is checked so that a timer-driven retry never starts a second
            // handshake while one is still running.
            try
            {
                //only start a new handshake if none is running
                bool alreadyConnecting = false;
                if (thread != null)
                {
                    if (thread.IsAlive)
                    {
                        alreadyConnecting = true;
                    }
                    else
                    {
                        // A finished thread is dropped so that a new one can be created below.
                        thread = null;
                    }
                }
                if (!alreadyConnecting)
                {
                    thread = new Thread(new ThreadStart(HandshakeThread));
                    thread.Name = "RTSPHandshakeThread";
                    thread.Start();
                }
            }
            catch
            {}
        }

        /// <summary>
        /// Each request waits for its reply before the next is sent, and any exception anywhere in
        /// the sequence lands in the final catch and marks the client Failed, which the health
        /// check then retries.
        /// </summary>
        private void HandshakeThread() //seperate thread to do connection in, because otherwise we block our clients
        {
            try
            {
                m_status = ConnectionStatus.Connecting;
                stopStreaming = false;

                // A fresh socket is made on every attempt; Disconnect closes and nulls the
                // previous one before a retry reaches this point.
                client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                client.ReceiveTimeout = 500;
                client.SendTimeout = 500;
                client.Connect(m_ip, m_port);  //throws if there is not an endpoint at this IP/port

                string message = "OPTIONS " + m_streamURL + " RTSP/1.0" + Environment.NewLine +
                                                            "CSeq: 1" + Environment.NewLine +
                                                            "User-Agent: IES RTSP Streaming" + Environment.NewLine +
                                                            Environment.NewLine;
                // ASCII encoding gives one byte per character, so message.Length equals the byte
                // count passed to Send.
                client.Send(System.Text.Encoding.ASCII.GetBytes(message), 0, message.Length, SocketFlags.None);
                string response = WaitForResponse();
                System.Console.WriteLine(message + Environment.NewLine + response);

                message = "DESCRIBE " + m_streamURL + " RTSP/1.0" + Environment.NewLine +
                                                            "CSeq: 2" + Environment.NewLine +
                                                            "Accept: application/sdp" + Environment.NewLine +
                                                            "User-Agent: IES RTSP Streaming" + Environment.NewLine +
                                                            Environment.NewLine;
                client.Send(System.Text.Encoding.ASCII.GetBytes(message), 0, message.Length, SocketFlags.None);
                response = WaitForResponse();
                
                //retrieve the timescale for the video
                try
                {
                    // The trailing space matches only the rtpmap line for payload type 96; for
                    // "a=rtpmap:96 MP4V-ES/90000" the value is "MP4V-ES/90000" and the text after
                    // the slash gives 90000.
                    string videoRate = GetNamedValue(response, "rtpmap:96 ");
                    if (videoRate != null)
                    {
                        int pos = videoRate.IndexOf('/');
                        m_videoTimescale = UInt32.Parse(videoRate.Substring(pos + 1));
                    }
                    // A parsed zero would be unusable as a timescale, so it falls back to the 90
                    // kHz default, as does any parse error below.
                    if (m_videoTimescale == 0)
                    {
                        m_videoTimescale = 90000;
                    }
                }
                catch { m_videoTimescale = 90000; }

                //audio
                try
                {
                    // For "L16/32000/2" the 'L' is at 0 and the slashes at 3 and 9, giving 16
                    // bits, a 32000 timescale and 2 channels; "L16/32000" has no second slash, so
                    // Substring throws and the defaults below apply.
                    string audioRate = GetNamedValue(response, "rtpmap:97 ");
                    if (audioRate != null)
                    {
                        int pos = audioRate.IndexOf('L');
                        int nextpos = audioRate.IndexOf('/', pos + 1);
                        m_audioBitsPerSample = UInt32.Parse(audioRate.Substring(pos + 1, nextpos - (pos + 1)));
                        pos = nextpos;
                        nextpos = audioRate.IndexOf('/', pos + 1);
                        m_audioTimescale = UInt32.Parse(audioRate.Substring(pos + 1, nextpos - (pos + 1)));
                        m_audioChannels = UInt32.Parse(audioRate.Substring(nextpos + 1));
                    }
                    // When payload type 97 is absent, audioRate is null and the earlier values
                    // stay, so this branch acts only on a parsed zero timescale.
                    if (m_audioTimescale == 0)
                    {
                        m_audioBitsPerSample = 16; /* bits */
                        m_audioChannels = 2;      /* channels */
                        m_audioTimescale = 32000; /* timescale */
                    }
                }
                catch
                {
                    m_audioBitsPerSample = 16; /* bits */
                    m_audioChannels = 2;      /* channels */
                    m_audioTimescale = 32000; /* timescale */
                }

                //create media listeners
                videoListener = new UdpMediaListener(this, MediaType.Video);
                // The listener is created first because its OS-chosen local ports have to be
                // written into the Transport header; the track URL is the stream URL plus
                // "/video".
                message = "SETUP " + m_streamURL + "/video" + " RTSP/1.0" + Environment.NewLine +
                                                            "CSeq: 3" + Environment.NewLine +
                                                            "Transport: RTP/AVP;unicast;client_port=" + videoListener.LocalStreamPort + "-" + videoListener.LocalMsgPort + Environment.NewLine +
                                                            "User-Agent: IES RTSP Streaming" + Environment.NewLine +
                                                            Environment.NewLine;
                client.Send(System.Text.Encoding.ASCII.GetBytes(message), 0, message.Length, SocketFlags.None);
                response = WaitForResponse();

                
                //find out which UDP ports the server exported itself on
                m_sessionID = GetNamedValue(response, "Session: ");
                // IPAddress.Parse accepts only a literal address, so a host name lets the TCP
                // connect succeed but throws here and the handshake ends Failed.
                IPAddress ipServer = IPAddress.Parse(m_ip);
                // GetNamedValue stops at ';', so "Session: 12345;timeout=60" yields "12345"; with
                // no Session header the code skips to the Failed exit.
                if (m_sessionID != null)
                {
                    // "server_port=6970-6971" yields "6970-6971", split at the dash into stream
                    // 6970 and message 6971; a reply without server_port leaves null here and the
                    // IndexOf call throws into the Failed path.
                    string serverPorts = GetNamedValue(response, "server_port=");
                    int pos = serverPorts.IndexOf('-');
                    m_serverVideoStreamPort = Int32.Parse(serverPorts.Substring(0, pos));
                    m_serverVideoMsgPort = Int32.Parse(serverPorts.Substring(pos + 1));

                    if (m_serverVideoStreamPort >= 0)
                    {
                        // Listeners start before PLAY is sent, so their sockets are already
                        // reading when the server begins sending media.
                        videoListener.Start(new IPEndPoint(ipServer, m_serverVideoStreamPort), new IPEndPoint(ipServer, m_serverVideoMsgPort));
                    }
                    // The audio SETUP reply is used only for its server ports; the session ID
                    // stays the one from the video SETUP.
                    if (m_includeAudio == true)
                    {
                        //do audio channel
                        audioListener = new UdpMediaListener(this, MediaType.Audio);
                        message = "SETUP " + m_streamURL + "/audio" + " RTSP/1.0" + Environment.NewLine +
                                                            "CSeq: 4" + Environment.NewLine +
                                                            "Transport: RTP/AVP;unicast;client_port=" + audioListener.LocalStreamPort + "-" + audioListener.LocalMsgPort + Environment.NewLine +
                                                            "User-Agent: IES RTSP Streaming" + Environment.NewLine +
                                                            Environment.NewLine;
                        client.Send(System.Text.Encoding.ASCII.GetBytes(message), 0, message.Length, SocketFlags.None);
                        response = WaitForResponse();

                        serverPorts = GetNamedValue(response, "server_port=");
                        pos = serverPorts.IndexOf('-');
                        m_serverAudioStreamPort = Int32.Parse(serverPorts.Substring(0, pos));
                        m_serverAudioMsgPort = Int32.Parse(serverPorts.Substring(pos + 1));
                        if (m_serverAudioStreamPort >= 0)
                        {
                            audioListener.Start(new IPEndPoint(ipServer, m_serverAudioStreamPort), new IPEndPoint(ipServer, m_serverAudioMsgPort));
                        }
                    }

                    // Disconnect nulls the socket field, and PLAY is sent only while it is still
                    // set.
                    if (client != null)
                    {
                        message = "PLAY " + m_streamURL + " RTSP/1.0" + Environment.NewLine +
                                            "CSeq: 5" + Environment.NewLine +
                                            "Session: " + m_sessionID + Environment.NewLine +
                                            "User-Agent: IES RTSP Streaming" + Environment.NewLine +
                                            Environment.NewLine;
                        client.Send(System.Text.Encoding.ASCII.GetBytes(message), 0, message.Length, SocketFlags.None);
                        // The PLAY reply is read but not examined; receiving any reply within the
                        // timeout is enough to report Connected.
                        response = WaitForResponse();

                        m_status = ConnectionStatus.Connected;
                        // Returning here skips the Failed assignment at the end, which every other
                        // exit path reaches.
                        return; //success - lets exit now...
                    }
                }

            }
            catch
            {
            }
            // Reached after any exception or when the SETUP reply had no session ID.
            System.Console.WriteLine("RTSPClient Handshake Exit");
            m_status = ConnectionStatus.Failed;
        }

        /// <summary>
        /// Runs on a timer thread; Disconnect clears the old socket and listeners and Connect
        /// starts a new handshake, which clears stopStreaming again, so Closed after Stop is never
        /// retried.
        /// </summary>
        private void ConnectionHealthCheck(object val)
        {
            if (Status == ConnectionStatus.Failed && !stopStreaming)
            {
                Disconnect();
                Connect();
            }
        }

        /// <summary>
        /// Polls Available every 100 ms up to 100 times (about 10 s), then returns exactly the
        /// bytes buffered at that moment from one Receive call, decoded as ASCII.
        /// </summary>
        string WaitForResponse() //waits a max of 10s
        {
            try
            {
                int retries = 0;
                while ((client.Available == 0) && !stopStreaming && retries < 100)
                {
                    Thread.Sleep(100);
                    retries++;
                }
                // Disconnect setting stopStreaming ends a pending wait within 100 ms, turning it
                // into an exception that aborts the handshake or teardown.
                if (stopStreaming)
                    throw new Exception("Manually terminated");
                if (retries >= 100)
                    throw new Exception("Operation timed out");

                byte[] response = new byte[client.Available];
                client.Receive(response);
                return System.Text.Encoding.ASCII.GetString(response);
            }
            catch(Exception ex)
            {
                System.Console.WriteLine("RTSPClient CommsError: " + ex.Message);
                // The exception is logged and rethrown so that the calling thread's catch decides
                // the outcome.
                throw ex;
            }
        }
        /// <summary>
        /// Returns the text after val up to the first ';' or line break (or the end of the text),
        /// or null when val is absent.
        /// </summary>
        string GetNamedValue(string txt, string val)
        {
            try
            {
                // The search for ';' and the line break starts at the key itself, and the earlier
                // one ends the value; when neither is found the value runs to the end of the text.
                int start = txt.IndexOf(val);
                if (start >= 0)
                {

                    int endSemi = txt.IndexOf(';', start); //need the earliest ending character from following array
                    int endCR = txt.IndexOf(Environment.NewLine, start);
                    if (endSemi < 0)
                        endSemi = txt.Length;
                    if (endCR < 0)
                        endCR = txt.Length;
                    int end = Math.Min(endSemi, endCR);
                    start = start + val.Length;
                    // For "Session: 12345;timeout=60", start moves past the 9-character key and
                    // the ';' ends the value, giving "12345"; a null txt throws and is caught,
                    // giving null.
                    return txt.Substring(start, end - start);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Runs on its own thread so that Disconnect can cap how long it waits; the reply is read
        /// only to drain it and any error is ignored.
        /// </summary>
        void TeardownThread()
        {
            try
            {
                if (client != null)
                {
                    string message = "TEARDOWN " + m_streamURL + " RTSP/1.0" + Environment.NewLine +
                                                            "CSeq: 5" + Environment.NewLine +
                                                            "Session: " + m_sessionID + Environment.NewLine +
                                                            "User-Agent: IES RTSP Streaming" + Environment.NewLine +
                                                            Environment.NewLine;
                    client.Send(System.Text.Encoding.ASCII.GetBytes(message), 0, message.Length, SocketFlags.None);

                    string response = WaitForResponse();
                }
            }
            catch { }
        }


        /// <summary>
        /// Disconnects from the RTSP Stream
        /// </summary>
        public void Disconnect()
        {
            // TEARDOWN goes first because it needs the control socket and session that are closed
            // below.
            try
            {
                //tell server we are tearing down the session - ignore the results from server (timeout only 1s)
                Thread t = new Thread(new ThreadStart(TeardownThread));
                // Join(1000) waits at most a second; after that, setting stopStreaming makes the
                // teardown's WaitForResponse throw and the thread end.
                t.Name = "RTSPTeardownThread";
                t.Start();
                t.Join(1000);

                //stop streaming media so the listeners shut down
                m_status = ConnectionStatus.Closed;
                // Setting the flag after Closed means a health check between these two statements
                // sees neither Failed nor a running stream and does nothing.
                stopStreaming = true;
                System.Console.WriteLine("RTSPClient Disconnecting");
                // Closing the socket here also makes a handshake still in progress fail on its
                // next Send or Available call.
                if (client != null)
                {
                    client.Close();
                    client = null;
                }
                // Disposing a listener calls its Stop, which can block for up to 5 s while its
                // receive thread exits.
                if (videoListener != null)
                {
                    videoListener.Dispose();
                    videoListener = null;
                }
                if (audioListener != null)
                {
                    audioListener.Dispose();
                    audioListener = null;
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(string.Format("RTSPClient {0} Disconnection failed:{1}", m_ip, ex.Message));
            }
        }
        /// <summary>
        /// Disposes all resources and calls Disconnect
        /// </summary>
        public void Dispose()
        {
            // The timer is disposed after Disconnect, so no further reconnection attempt can start
            // once this returns.
            Disconnect();
            reconnectionTimer.Dispose();
            reconnectionTimer = null;
        }
        #endregion

        #region Media Listeners
        /// <summary>
        /// Each listener binds two UDP sockets on OS-chosen ports, one for RTP media and one for
        /// control reports, and gathers payloads in a MemoryStream until a marker-bit packet
        /// completes a frame.
        /// </summary>
        internal class UdpMediaListener : IDisposable
        {
            private UdpClient client = null;
            private UdpClient msgClient = null;
            /// <summary>
            /// Separate from the owner's flag; only this listener's Stop sets it.
            /// </summary>
            private bool stopStreaming = false;
            private RTSPClient m_owner = null;
            private System.IO.MemoryStream buffer = null;
            private IPEndPoint m_remoteStreamEP = null;
            private IPEndPoint m_remoteMsgEP = null;
            private Thread thread = null;

            /// <summary>
            /// Source ID and sequence number are taken from each accepted packet and are what
            /// ReportToServer puts into its report.
            /// </summary>
            private UInt32 sourceID = 0;
            private UInt16 lastSeq = 0;
            private UInt32 totalLost = 0;
            private byte fracLost = 0;
            private UInt32 lastSRTimestamp = 0;
            private DateTime lastSRArrival = DateTime.Now;
            /// <summary>
            /// MinValue makes the first ReportToServer call send at once instead of waiting 5 s.
            /// </summary>
            private DateTime lastReport = DateTime.MinValue;

            private MediaType m_listenerType = MediaType.Video;
            public UdpMediaListener(RTSPClient owner, MediaType type)
            {
                m_owner = owner;
                m_listenerType = type;

                // The capacity is only an initial size; the stream grows if a frame is larger.
                buffer = new System.IO.MemoryStream(1024000);
                // Port 0 lets the OS choose a free port, which LocalStreamPort reports for the
                // SETUP Transport header.
                client = new UdpClient(0);
                // With a 500 ms receive timeout, Receive returns regularly so the loop can see the
                // stop flag.
                client.Client.ReceiveTimeout = 500;
                client.Client.SendTimeout = 500;
                client.Client.ReceiveBufferSize = 1024000;
                msgClient = new UdpClient(0);
            }
            public int LocalStreamPort
            {
                get
                {
                    // Returns 0 once Stop has closed and nulled the socket.
                    if (client != null)
                        return (client.Client.LocalEndPoint as IPEndPoint).Port;
                    return 0;
                }
            }
            public int LocalMsgPort
            {
                get
                {
                    if (msgClient != null)
                        return (msgClient.Client.LocalEndPoint as IPEndPoint).Port;
                    return 0;
                }
            }
            /// <summary>
            /// Starts it listening on the space provided by stream (data) and message (Control)
            /// </summary>
            /// <param name="remoteStreamEP"></param>
            /// <param name="remoteMsgEp"></param>
            public void Start(IPEndPoint remoteStreamEP, IPEndPoint remoteMsgEp)
            {
                // Only records the server endpoints and launches the thread; the sockets are
                // connected on that thread.
                try
                {
                    m_remoteStreamEP = remoteStreamEP;
                    m_remoteMsgEP = remoteMsgEp;
                    thread = new Thread(StreamThread);
                    thread.Name = "RTSPStreamThread";
                    thread.Start();
                }
                catch { }
            }

            public void Stop()
            {
                try
                {
                    // The flag is set first so that the receive loop ends on its next timeout
                    // instead of treating the closing sockets as a failure.
                    stopStreaming = true;
                    System.Console.WriteLine("UDPMediaListener Stopping: " + this.m_listenerType);
                    try
                    {
                        if (thread != null)
                        {
                            // Stop is also called from StreamThread's own catch block, and joining
                            // the current thread would wait for itself.
                            if ((object)thread != (object)Thread.CurrentThread)
                            {
                                // Waits up to 5 s for the loop to notice the flag before forcing
                                // the thread to end.
                                if (!thread.Join(5000))
                                    thread.Abort();
                            }
                        }
                    }
                    catch { }

                    // Sockets are closed after the thread has stopped, or, when called from the
                    // thread itself, just before the loop sees the flag and exits.
                    if (client != null)
                    {
                        client.Close();
                        client = null;
                    }
                    if (msgClient != null)
                    {
                        msgClient.Close();
                        msgClient = null;
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(string.Format("RTSPClient: Exception when stopping {0} on {1}{2}", m_listenerType, Environment.NewLine, ex.Message));
                }
            }


            void StreamThread()
            {
                try
                {
                    // Connecting fixes the default remote, which lets ReportToServer send with no
                    // address.
                    msgClient.Connect(m_remoteMsgEP);
                    client.Connect(m_remoteStreamEP);

                    while (!stopStreaming)
                    {
                        try
                        {
                            IPEndPoint ep = null;
                            // A receive timeout when no packet arrives within 500 ms also throws
                            // here and is handled like any other receive error.
                            byte[] packet = client.Receive(ref ep);
                            lock (buffer)
                            {
                                // Packets of 12 bytes or fewer carry no payload beyond the fixed
                                // RTP header and are ignored, as are packets that arrive after a
                                // stop.
                                if (packet.Length > 12 && !stopStreaming)
                                {
                                    // Bytes 2-3 are the big-endian sequence number, for example
                                    // 0x01 0x2C gives 300, and bytes 8-11 the source ID.
                                    UInt16 seq = (UInt16)((packet[2] << 8) | packet[3]);
                                    sourceID = (UInt32)((packet[8] << 24) + (packet[9] << 16) + (packet[10] << 8) + packet[11]);

                                    //add bytes to buffer
                                    buffer.Write(packet, 12, packet.Length - 12);
                                    // The marker bit is the top bit of byte 1; for 0xE0 the bit is
                                    // set and the remaining bits give payload type 96.
                                    if ((packet[1] & 0x80) > 0) //packet with Marker flag
                                    {
                                        if (m_listenerType == MediaType.Video)
                                        {
                                            if (m_owner.VideoFrameReceived != null)
                                            {
                                                // ToArray copies the buffer, so the handler keeps
                                                // valid data after SetLength(0) below clears the
                                                // stream.
                                                byte[] videoData = buffer.ToArray();
                                                m_owner.VideoFrameReceived(videoData);
                                            }
                                        }
                                        else
                                        {
                                            if (m_owner.AudioFrameReceived != null)
                                            {
                                                m_owner.AudioFrameReceived(buffer.ToArray());
                                            }
                                        }
                                        // The buffer is cleared even when no handler is attached,
                                        // so frames are dropped rather than piling up.
                                        buffer.SetLength(0);
                                    }
                                    // Only the latest sequence number is kept; gaps are not
                                    // counted.
                                    lastSeq = seq;
                                }
                            }
                        }
                        catch(Exception ex)
                        {
                            System.Console.WriteLine(string.Format("RTSPClient: {0} Data Receive failed",m_listenerType)+ Environment.NewLine + ex.Message);
                            // Only a failure on the video stream marks the client Failed and so
                            // triggers reconnection; an audio failure just stops that listener, and
                            // a listener being stopped (Disconnect) marks nothing.
                            if (!stopStreaming)
                            {
                                // Stop runs on this same thread, so it skips the join, closes the
                                // sockets and sets the flag that ends the loop.
                                Stop();
                                if (m_listenerType == MediaType.Video)
                                    m_owner.m_status = ConnectionStatus.Failed;
                            }
                        }
                    }
                }
                catch
                {
                }
                System.Console.WriteLine("UDPMediaListener StreamThread Exit: " + this.m_listenerType);
            }

            /// <summary>
            /// Sends at most one report per 5 s, built from the listener's current counters and
            /// sent to the connected control endpoint.
            /// </summary>
            void ReportToServer()
            {
                try
                {
                    if (msgClient != null)
                    {
                        // Reports only when none was sent yet or the last one is more than 5
                        // seconds old.
                        if (lastReport == DateTime.MinValue || lastReport.AddSeconds(5) < DateTime.Now)
                        {
                            lastReport = DateTime.Now;
                            ReceiverReport rr = new ReceiverReport(sourceID, fracLost, totalLost, lastSeq, lastSRTimestamp, lastSRArrival);
                            byte[] rrb = rr.GetBinaryData();
                            msgClient.Send(rrb, rrb.Length);
                        }
                    }
                }
                catch(Exception ex)
                {
                    System.Console.WriteLine(string.Format("RTSPClient: {0} Message send failed",m_listenerType) + Environment.NewLine + ex.Message);
                }
            }

            /// <summary>
            /// Disposing is the same as stopping; the listener cannot be restarted afterwards
            /// because its sockets are null.
            /// </summary>
            public void Dispose()
            {
                Stop();
            }

            public MediaType ListenerType
            {
                get { return m_listenerType; }
            }


            /// <summary>
            /// Fields are serialized in the FieldOrder sequence, and the constructor fills in only
            /// the per-report values.
            /// </summary>
            public class ReceiverReport : BinarySerializable
            {
                [BinarySerializable.FieldOrder(0, 1)]
                public byte[] rrhd = new byte[] { 0x81, 0xC9, 0x00, 0x07 };
                [BinarySerializable.FieldOrder(0, 2)]
                public byte[] id = new byte[] { 0xBC, 0x2F, 0x3D, 0xF8 };
                [BinarySerializable.FieldOrder(0, 3)]
                public byte[] srcid = null;
                [BinarySerializable.FieldOrder(0, 4)]
                public byte[] loss = null;
                [BinarySerializable.FieldOrder(0, 5)]
                public UInt32 highSeq = 0;
                [BinarySerializable.FieldOrder(0, 6)]
                public byte[] jitter = new byte[4];
                [BinarySerializable.FieldOrder(0, 7)]
                public UInt32 lastTS = 0;
                [BinarySerializable.FieldOrder(0, 8)]
                public UInt32 ms = 0;
                [BinarySerializable.FieldOrder(0, 9)]
                public byte[] sdhd = new byte[] { 0x81, 0xCA, 0x00, 0x03 };
                [BinarySerializable.FieldOrder(0, 10)]
                public byte[] id2 = new byte[] { 0xBC, 0x2F, 0x3D, 0xF8 };
                [BinarySerializable.FieldOrder(0, 11)]
                public byte[] sdes = new byte[]{0x01,0x00};
                [BinarySerializable.FieldOrder(0, 12)]
                public byte[] name = System.Text.Encoding.ASCII.GetBytes(System.Net.Dns.GetHostEntry("").HostName);
                [BinarySerializable.FieldOrder(0, 13)]
                public byte end = 0x00;

                public ReceiverReport(UInt32 sourceID, byte fracLost, UInt32 totalLost, UInt32 lastSeq, UInt32 lastSRTimestamp, DateTime lastSRArrival)
                {
                    // BitConverter gives the machine's byte order; on a little-endian machine
                    // 0x11223344 becomes 44 33 22 11 and the reverse gives network order 11 22 33
                    // 44.
                    srcid = BitConverter.GetBytes(sourceID);
                    Array.Reverse(srcid);
                    // The fraction byte comes first, then the low 24 bits of totalLost; for
                    // 0x01020304 the bytes are 02 03 04 and the top byte is dropped.
                    loss = new byte[4] { fracLost, (byte)((totalLost >> 16) & 0xFF), (byte)((totalLost >> 8) & 0xFF), (byte)(totalLost & 0xFF) };
                    highSeq = lastSeq;
                    lastTS = lastSRTimestamp;
                    // Milliseconds since lastSRArrival, cut to a whole number when cast.
                    ms = (UInt32)(DateTime.Now - lastSRArrival).TotalMilliseconds;
                    // The cast keeps only the low 8 bits of the name length.
                    sdes[1] = (byte)name.Length;
                }
            }
        }

        /// <summary>
        /// The possible states the client can be in
        /// </summary>
        public enum ConnectionStatus
        {
            /// <summary>
            /// Stopped
            /// </summary>
            Closed=0,
            /// <summary>
            /// Running and receiving data
            /// </summary>
            Connected=1,
            /// <summary>
            /// Was running but now has communications breakdown
            /// </summary>
            Failed = 2,
            /// <summary>
            /// Stream is currently waiting for response
            /// </summary>
            Connecting = 3
        }

        /// <summary>
        /// Picks which owner event a listener raises, and only Video receive failures mark the
        /// client Failed.
        /// </summary>
        public enum MediaType
        {
            Video,
            Audio
        }
        #endregion

    }
}
