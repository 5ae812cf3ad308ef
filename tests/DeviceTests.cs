/*
 * Checks device-side helpers. Property sets must come back whole from SerializeHelper: read from a
 * byte array, read from a stream that trickles one byte per read, and nested inside another set.
 * Frame sizes must map back to resolutions for every enum pair. Named handler sets must drop
 * handlers that fail. The telemetry writer must choose between a serial port and a TCP handler.
 * Two small TCPTelemetryHandler subclasses record what the comms handler writes: one forwards it
 * to a loopback socket, the other only counts calls. Each test builds its own objects.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using MIVEVIA.Core;
using MIVEVIA.Core.Telemetry;
using Xunit;

public class DeviceTests
{
    /// <summary>
    /// Forwards each write to a connected socket stream, so the test can read on the other end
    /// exactly what TelemetryCommsHandler passed on. Stream must be set before the first write.
    /// </summary>
    class TcpWriter : TCPTelemetryHandler
    {
        public NetworkStream Stream;
        public void Write(byte[] data, int offset, int length) { Stream.Write(data, offset, length); }
    }

    /// <summary>
    /// Names are read back in other cases than they were set ('name', 'PORT'), so this also
    /// requires case-insensitive lookup. The date must return to the millisecond, and a name never
    /// set gives back the default passed in, 7.
    /// </summary>
    [Fact]
    public void PropertySetRoundTripsThroughSerializeHelper()
    {
        var when = new DateTime(2024, 2, 29, 13, 5, 9, 123);
        var set = new SSPropertySet();
        set.SetStringProperty("Name", "cam;1");   // ';' makes it wrap in <:< >:>
        set.SetIntegerProperty("Port", 8001);
        set.SetBoolProperty("On", true);
        set.SetDateProperty("When", when);

        byte[] bytes = SerializeHelper.SerializeObject(set);
        var back = (SSPropertySet)SerializeHelper.DeSerializeObject(bytes, typeof(SSPropertySet));

        // Exactly four names come back, so the ';' inside 'cam;1' adds no entry of its own.
        Assert.Equal(4, back.GetPropertyNames().Length);
        Assert.Equal("cam;1", back.GetStringProperty("name"));
        Assert.Equal(8001, back.GetIntegerProperty("PORT"));
        Assert.True(back.GetBoolProperty("On"));
        Assert.Equal(when, back.GetProperty("When"));
        Assert.Equal(7, back.GetIntegerProperty("Missing", 7));

        // from a stream that hands over one byte a read, as a network stream may
        var read = (SSPropertySet)SerializeHelper.DeSerializeObject(new Trickle(bytes), typeof(SSPropertySet), bytes.Length);
        // The trickled read is given the byte count, and its result must equal the one read from
        // the whole array, whatever size each Read returns.
        Assert.Equal(back.AsString, read.AsString);
    }

    /// <summary>
    /// Caps every Read at one byte; a count of 0 still reads none. A reader that treats a single
    /// Read's result as the whole message fails against it.
    /// </summary>
    class Trickle : System.IO.MemoryStream
    {
        public Trickle(byte[] data) : base(data) { }
        public override int Read(byte[] buffer, int offset, int count) { return base.Read(buffer, offset, Math.Min(1, count)); }
    }

    /// <summary>
    /// The inner set's AsString, which itself carries the wrapped value 'gate;north', is stored as
    /// a plain string in an outer set. After the outer round trip, that string must still parse
    /// back into the inner set with both values intact.
    /// </summary>
    [Fact]
    public void PropertySetStoredInAnotherKeepsItsWrappedValues()
    {
        var inner = new SSPropertySet();
        inner.SetStringProperty("Cam", "gate;north");
        inner.SetIntegerProperty("Zoom", 3);
        var set = new SSPropertySet();
        set.SetStringProperty("View", inner.AsString);

        var back = (SSPropertySet)SerializeHelper.DeSerializeObject(SerializeHelper.SerializeObject(set), typeof(SSPropertySet));
        var view = new SSPropertySet(back.GetStringProperty("View"));

        Assert.Equal("gate;north", view.GetStringProperty("Cam"));
        Assert.Equal(3, view.GetIntegerProperty("Zoom"));
    }

    /// <summary>
    /// Every Resolution in every VideoStandard must survive the trip to a frame size and back. The
    /// way back takes no standard, so no frame size may stand for two different resolutions in
    /// either standard. A few sizes are then pinned, such as NTSC D1 at 720x480.
    /// </summary>
    [Fact]
    public void FrameSizeMapsBackToResolutionForBothStandards()
    {
        foreach (VideoStandard s in Enum.GetValues(typeof(VideoStandard)))
            foreach (Resolution r in Enum.GetValues(typeof(Resolution)))
                Assert.Equal(r, EnumValueHelpers.GetResolutionFromFrameSize(EnumValueHelpers.GetFrameSizeForResolutionAndStandard(r, s)));

        Assert.Equal(new Size(720, 480), EnumValueHelpers.GetFrameSizeForResolutionAndStandard(Resolution.D1, VideoStandard.NTSC));
        Assert.Equal(new Size(704, 288), EnumValueHelpers.GetFrameSizeForResolutionAndStandard(Resolution.CIF2, VideoStandard.PAL));
        // Unknown standard is PAL; unknown resolution falls back to CIF.
        Assert.Equal(new Size(720, 576), EnumValueHelpers.GetFrameSizeForResolutionAndStandard(Resolution.D1, (VideoStandard)99));
        Assert.Equal(new Size(320, 240), EnumValueHelpers.GetFrameSizeForResolutionAndStandard((Resolution)99, VideoStandard.NTSC));
    }

    /// <summary>
    /// A handler added twice under one name fires once and is listed once. After its removal a fire
    /// calls nothing, and NumHandlers reports zero, so nothing is left behind under 'Tick'.
    /// </summary>
    [Fact]
    public void EventHandlerSetAddsFiresAndRemoves()
    {
        var set = new EventHandlerSet();
        int calls = 0;
        EventHandler h = (s, e) => calls++;
        set.AddHandler("Tick", h);
        set.AddHandler("Tick", h);   // a repeated add keeps one copy
        set.Fire("Tick", this, EventArgs.Empty);
        Assert.Equal(1, calls);
        Assert.Equal(new[] { "Tick" }, set.GetSubscribedEventNames());

        set.RemoveHandler("Tick", h);
        set.Fire("Tick", this, EventArgs.Empty);
        Assert.Equal(1, calls);
        Assert.Equal(0, set.NumHandlers());
    }

    /// <summary>
    /// These handlers return bool. After one Fire, the chain under 'A' keeps only the handler
    /// returning true; the one returning false and the one throwing are removed, and the throw does
    /// not reach the caller. good reaches 2 because ok runs on both fires.
    /// </summary>
    [Fact]
    public void EventHandlerSetDropsHandlersThatFailOrReturnFalse()
    {
        var set = new EventHandlerSet();
        int good = 0;
        Func<object, EventArgs, bool> ok = (s, e) => { good++; return true; };
        Func<object, EventArgs, bool> no = (s, e) => false;
        Func<object, EventArgs, bool> bad = (s, e) => { throw new Exception(); };
        set.AddHandler("A", ok);
        set.AddHandler("A", no);
        set.AddHandler("A", bad);
        set.Fire("A", this, EventArgs.Empty);
        Assert.Single(set["A"].GetInvocationList());
        set.Fire("A", this, EventArgs.Empty);
        Assert.Equal(2, good);

        // A chain in which every handler fails is dropped entirely.
        set.AddHandler("B", bad);
        set.Fire("B", this, EventArgs.Empty);
        Assert.Null(set["B"]);
        // 'A' keeps its one handler and 'B' is gone, so one remains in all.
        Assert.Equal(1, set.NumHandlers());
    }

    /// <summary>
    /// The loopback listener on port 0 gets a free port from the system. The client end goes to
    /// TcpWriter, and the accepted server end is read back.
    /// </summary>
    [Fact]
    public void CommsHandlerWritesToTcpHandlerWhenNoSerialPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                using (var server = listener.AcceptTcpClient())
                {
                    var comms = new TelemetryCommsHandler { TCPHandler = new TcpWriter { Stream = client.GetStream() } };
                    // Sends bytes 1, 2, 3 from the middle of a five-byte array, so offset and
                    // length must pass through unchanged; the 9s at both ends must not arrive.
                    comms.Write(new byte[] { 9, 1, 2, 3, 9 }, 1, 3);

                    var got = new byte[3];
                    int n = 0;
                    // A read may return part of the data, hence the loop. The 5000 ms receive
                    // timeout makes it fail rather than hang if fewer than three bytes come.
                    server.ReceiveTimeout = 5000;
                    while (n < 3) n += server.GetStream().Read(got, n, 3 - n);
                    Assert.Equal(new byte[] { 1, 2, 3 }, got);
                }
            }
        }
        finally { listener.Stop(); }
    }

    /// <summary>
    /// COM99 is never opened, so writing to it throws InvalidOperationException. tcpWrites staying
    /// at 0 shows the serial port is chosen over TCP even when it cannot send.
    /// </summary>
    [Fact]
    public void CommsHandlerPrefersSerialPortOverTcp()
    {
        int tcpWrites = 0;
        var comms = new TelemetryCommsHandler { TCPHandler = new CountingHandler(() => tcpWrites++) };
        // Once a port is set it takes the data, even closed (it throws), and TCP gets nothing.
        comms.SerialHandler = new SerialPort("COM99");
        Assert.Throws<InvalidOperationException>(() => comms.Write(new byte[1], 0, 1));
        Assert.Equal(0, tcpWrites);

        new TelemetryCommsHandler().Write(new byte[1], 0, 1);   // no handler: nothing happens
    }

    /// <summary>
    /// Sends nothing; it runs the given Action once for each Write, so the test can count calls.
    /// </summary>
    class CountingHandler : TCPTelemetryHandler
    {
        readonly Action m_on;
        public CountingHandler(Action on) { m_on = on; }
        public void Write(byte[] data, int offset, int length) { m_on(); }
    }
}
