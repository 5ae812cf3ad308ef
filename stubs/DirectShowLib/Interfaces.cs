// Stand-in for DirectShow on Linux: the DirectShow interfaces (as DirectShowLib declares them
// for .NET) that MediaCore and LanleNo call, with only the members they call. Methods return
// HRESULTs as ints; the stand-in classes in this assembly implement them.
using System;

namespace DirectShowLib
{
    /// <summary>
    /// IBaseFilter and IReferenceClock have no members here, and IBaseFilter does not derive from
    /// IMediaFilter as it does in DirectShowLib, where it also carries the filter methods such as
    /// EnumPins and QueryFilterInfo. None of these interfaces has DirectShowLib's ComImport and
    /// Guid attributes, so only managed classes implement them, and a COM object cannot be cast to
    /// them.
    /// </summary>
    public interface IBaseFilter { }
    public interface IReferenceClock { }

    public interface IPin
    {
        int Connect(IPin pReceivePin, AMMediaType pmt);
        int Disconnect();
        int ConnectedTo(out IPin ppPin);
        int ConnectionMediaType(AMMediaType pmt);
    }

    public interface IFilterGraph
    {
        int AddFilter(IBaseFilter pFilter, string pName);
        int RemoveFilter(IBaseFilter pFilter);
        int FindFilterByName(string pName, out IBaseFilter ppFilter);
        int ConnectDirect(IPin ppinOut, IPin ppinIn, AMMediaType pmt);
    }

    public interface IGraphBuilder : IFilterGraph
    {
        int Render(IPin ppinOut);
        int RenderFile(string lpcwstrFile, string lpcwstrPlayList);
        int AddSourceFilter(string lpcwstrFileName, string lpcwstrFilterName, out IBaseFilter ppFilter);
    }

    public interface IFilterGraph2 : IGraphBuilder { }

    public interface IMediaControl
    {
        int Run();
        int Pause();
        int Stop();
    }

    public interface IMediaFilter
    {
        int SetSyncSource(IReferenceClock pClock);
    }

    public interface IMediaPosition
    {
        int get_Duration(out double pLength);
        int put_CurrentPosition(double llTime);
        int get_CurrentPosition(out double pllTime);
        int put_Rate(double dRate);
        int get_Rate(out double pdRate);
    }

    public interface IMediaSeeking
    {
        int SetPositions(DsLong pCurrent, AMSeekingSeekingFlags dwCurrentFlags, DsLong pStop, AMSeekingSeekingFlags dwStopFlags);
    }

    public interface IMediaEvent
    {
        int GetEvent(out EventCode lEventCode, out IntPtr lParam1, out IntPtr lParam2, int msTimeout);
        int WaitForCompletion(int msTimeout, out EventCode pEvCode);
        int FreeEventParams(EventCode lEvCode, IntPtr lParam1, IntPtr lParam2);
    }

    public interface IMediaEventEx : IMediaEvent
    {
        int SetNotifyWindow(IntPtr hwnd, int lMsg, IntPtr lInstanceData);
    }

    public interface IMediaEventSink
    {
        int Notify(EventCode evCode, IntPtr EventParam1, IntPtr EventParam2);
    }

    public interface IBasicVideo
    {
        int get_AvgTimePerFrame(out double pAvgTimePerFrame);
        int get_VideoWidth(out int pVideoWidth);
        int get_VideoHeight(out int pVideoHeight);
        int SetSourcePosition(int Left, int Top, int Width, int Height);
    }

    public interface IBasicAudio
    {
        int put_Volume(int lVolume);
        int get_Volume(out int plVolume);
    }

    public interface IVideoWindow
    {
        int put_WindowStyle(WindowStyle WindowStyle);
        int put_AutoShow(OABool AutoShow);
        int put_Visible(OABool Visible);
        int put_Owner(IntPtr Owner);
        int put_MessageDrain(IntPtr Drain);
        int SetWindowPosition(int Left, int Top, int Width, int Height);
    }

    public interface IVideoFrameStep
    {
        int Step(int dwFrames, object pStepObject);
    }

    public interface ISampleGrabber
    {
        int SetOneShot(bool OneShot);
        int SetMediaType(AMMediaType pmt);
        int SetBufferSamples(bool BufferThem);
        int SetCallback(ISampleGrabberCB pCallback, int WhichMethodToCallback);
    }

    public interface ISampleGrabberCB
    {
        int SampleCB(double SampleTime, IMediaSample pSample);
        int BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen);
    }

    public interface IMediaSample
    {
        int GetPointer(out IntPtr ppBuffer);
        int GetSize();
        int GetTime(out long pTimeStart, out long pTimeEnd);
        int SetTime(DsLong pTimeStart, DsLong pTimeEnd);
        int SetSyncPoint(bool bIsSyncPoint);
        int IsPreroll();
        int GetActualDataLength();
        int SetActualDataLength(int len);
        int GetMediaType(out AMMediaType ppMediaType);
        int IsDiscontinuity();
        int GetMediaTime(out long pTimeStart, out long pTimeEnd);
        int SetMediaTime(DsLong pTimeStart, DsLong pTimeEnd);
    }

    public interface ICaptureGraphBuilder2
    {
        int SetFiltergraph(IGraphBuilder pfg);
        int SetOutputFileName(Guid pType, string lpstrFile, out IBaseFilter ppbf, out IFileSinkFilter ppSink);
        int RenderStream(DsGuid PinCategory, DsGuid MediaType, object pSource, IBaseFilter pfCompressor, IBaseFilter pfRenderer);
    }

    public interface IFileSinkFilter
    {
        int SetFileName(string pszFileName, AMMediaType pmt);
    }

    public interface IAMStreamConfig
    {
        int SetFormat(AMMediaType pmt);
    }

    public interface IConfigAsfWriter
    {
        int ConfigureFilterUsingProfile(IntPtr pProfile);
    }
}

namespace DirectShowLib.DES
{
    public interface IMediaDet
    {
        int get_OutputStreams(out int pVal);
        int put_CurrentStream(int newVal);
        int get_StreamType(out Guid pVal);
        int get_StreamLength(out double pVal);
        int put_Filename(string newVal);
        int GetBitmapBits(double StreamTime, out int pBufferSize, IntPtr pBuffer, int Width, int Height);
        int get_StreamMediaType(AMMediaType pVal);
    }
}

namespace MediaCore
{
    using DirectShowLib;

    /// <summary>Configures the output pin of the generic sample source filter (GSSF).</summary>
    public interface IGenericSampleConfig
    {
        int SetMediaTypeFromBitmap(BitmapInfoHeader bmi, long lFPS);
        int SetMediaTypeEx(AMMediaType amt, int lBufferSize);
        int SetBitmapCB(IGenericSampleCB pfn);
    }

    /// <summary>Fills each sample the GSSF asks for; a non-zero result ends its stream.</summary>
    public interface IGenericSampleCB
    {
        int SampleCallback(IMediaSample pSample);
    }
}
