// Stand-in for the Vortice.MediaFoundation package (namespace Vortice.MediaFoundation), which is not
// served here. It holds only the types and members Alvemex calls. The bodies keep the values they
// are given and report success; nothing is decoded or encoded, no frame or file is produced.

using SharpGen.Runtime;
using Vortice.Mathematics;

namespace Vortice.MediaFoundation;

/// <summary>Media Foundation's global functions.</summary>
public static class MediaFactory
{
    public static Result MFStartup(bool useLightVersion = false) => Result.Ok;

    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager() => new(0);

    public static IMFAttributes MFCreateAttributes(int initialSize) => new(0);

    public static IMFMediaType MFCreateMediaType() => new(0);

    public static IMFSinkWriter MFCreateSinkWriterFromURL(string outputURL, IMFByteStream? byteStream, IMFAttributes attributes)
        => new(0);

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => new(maxLength);

    public static IMFSample MFCreateSample() => new(0);

    /// <summary>Lists the transforms of a category that match the input and output types. The
    /// array of activation pointers comes back in <paramref name="activates"/>; here there are
    /// none, so it is zero with a count of 0.</summary>
    public static Result MFTEnumEx(Guid guidCategory, uint flags, RegisterTypeInfo? inputType,
        RegisterTypeInfo? outputType, out nint activates, out uint count)
    {
        activates = 0;
        count = 0;
        return Result.Ok;
    }
}

/// <summary>A key/value store of attributes.</summary>
public class IMFAttributes : ComObject
{
    private readonly Dictionary<Guid, object> _values = new();

    public IMFAttributes(nint nativePtr) : base(nativePtr) { }

    public void Set(Guid guidKey, IUnknown value) => _values[guidKey] = value;

    public void Set(Guid guidKey, uint value) => _values[guidKey] = value;

    public void Set<T>(MediaAttributeKey<T> key, T value) where T : notnull => _values[key.Guid] = value;
}

/// <summary>A media type: attributes that describe a stream.</summary>
public class IMFMediaType : IMFAttributes
{
    public IMFMediaType(nint nativePtr) : base(nativePtr) { }
}

/// <summary>An attribute key with the type of its value.</summary>
public sealed class MediaAttributeKey<T>
{
    public MediaAttributeKey(Guid guid) => Guid = guid;

    public Guid Guid { get; }
}

public static class MediaEngineAttributeKeys
{
    public static readonly MediaAttributeKey<IUnknown> DxgiManager = new(new Guid("065702da-1094-486d-8617-ee7cc4ee4648"));
    public static readonly MediaAttributeKey<uint> VideoOutputFormat = new(new Guid("5066893c-8cf9-42bc-8b8a-472212e52726"));
}

public static class MediaTypeAttributeKeys
{
    public static readonly MediaAttributeKey<Guid> MajorType = new(new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f"));
    public static readonly MediaAttributeKey<Guid> Subtype = new(new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5"));
    public static readonly MediaAttributeKey<uint> AvgBitrate = new(new Guid("20332624-fb0d-4d9e-bd0d-cbf6786c102e"));
    public static readonly MediaAttributeKey<uint> InterlaceMode = new(new Guid("e2724bb8-e676-4806-b4b2-a8d6efb44ccd"));
    public static readonly MediaAttributeKey<ulong> FrameSize = new(new Guid("1652c33d-d6b2-4012-b834-72030849a37d"));
    public static readonly MediaAttributeKey<ulong> FrameRate = new(new Guid("c459a2e8-3d2c-4e44-b132-fee5156c7bb0"));
    public static readonly MediaAttributeKey<ulong> PixelAspectRatio = new(new Guid("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6"));
}

public static class SinkWriterAttributeKeys
{
    public static readonly MediaAttributeKey<uint> ReadwriteEnableHardwareTransforms = new(new Guid("a634a91c-822b-41b9-a494-4de4643612b0"));
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
}

public static class VideoFormatGuids
{
    public static readonly Guid H264 = FromFourCC(new FourCC("H264"));
    public static readonly Guid NV12 = FromFourCC(new FourCC("NV12"));

    /// <summary>The subtype GUID Media Foundation gives a FourCC: the FourCC in the first field of
    /// the base GUID 00000000-0000-0010-8000-00AA00389B71.</summary>
    public static Guid FromFourCC(FourCC fourCC)
        => new((uint)fourCC, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);
}

public static class TransformCategoryGuids
{
    public static readonly Guid VideoDecoder = new("d6c02d4b-6833-45b4-971a-05a4b04bab91");
}

/// <summary>A major type and subtype, as MFTEnumEx matches them.</summary>
public struct RegisterTypeInfo
{
    public Guid GuidMajorType;
    public Guid GuidSubtype;
}

/// <summary>A byte stream (here only the type of an argument left null).</summary>
public class IMFByteStream : ComObject
{
    public IMFByteStream(nint nativePtr) : base(nativePtr) { }
}

/// <summary>Writes samples into a media file.</summary>
public class IMFSinkWriter : ComObject
{
    private readonly List<IMFMediaType> _streams = new();
    private readonly Dictionary<int, IMFMediaType> _inputs = new();

    public IMFSinkWriter(nint nativePtr) : base(nativePtr) { }

    /// <summary>Adds an output stream and returns its index.</summary>
    public int AddStream(IMFMediaType targetMediaType)
    {
        _streams.Add(targetMediaType);
        return _streams.Count - 1;
    }

    public void SetInputMediaType(int streamIndex, IMFMediaType inputMediaType, IMFAttributes? encodingParameters)
        => _inputs[streamIndex] = inputMediaType;

    public void BeginWriting() { }

    public void WriteSample(int streamIndex, IMFSample sample) { }

    public void Finalize() { }
}

/// <summary>A block of memory holding media data.</summary>
public class IMFMediaBuffer : ComObject
{
    // Pinned, so the address Lock hands out stays valid while the buffer lives.
    private readonly byte[] _memory;

    internal IMFMediaBuffer(int maxLength) : base(0)
    {
        _memory = GC.AllocateArray<byte>(maxLength, pinned: true);
    }

    public int CurrentLength { get; set; }

    public unsafe Result Lock(out nint buffer, out int maxLength, out int currentLength)
    {
        fixed (byte* p = _memory)
        {
            buffer = (nint)p;
        }
        maxLength = _memory.Length;
        currentLength = CurrentLength;
        return Result.Ok;
    }

    public Result Unlock() => Result.Ok;
}

/// <summary>A media sample: buffers with a time and a duration.</summary>
public class IMFSample : ComObject
{
    private readonly List<IMFMediaBuffer> _buffers = new();

    public IMFSample(nint nativePtr) : base(nativePtr) { }

    public long SampleTime { get; set; }

    public long SampleDuration { get; set; }

    public void AddBuffer(IMFMediaBuffer buffer) => _buffers.Add(buffer);
}

/// <summary>Hands the Direct3D device to Media Foundation.</summary>
public class IMFDXGIDeviceManager : ComObject
{
    public IMFDXGIDeviceManager(nint nativePtr) : base(nativePtr) { }

    internal IUnknown? Device { get; private set; }

    public Result ResetDevice(IUnknown direct3DDevice)
    {
        Device = direct3DDevice;
        return Result.Ok;
    }
}

/// <summary>Makes media engines.</summary>
public class IMFMediaEngineClassFactory : ComObject
{
    public IMFMediaEngineClassFactory() : base(0) { }

    public IMFMediaEngine CreateInstance(MediaEngineCreateFlags flags, IMFAttributes attributes,
        MediaEngineNotifyDelegate notify) => new(notify);
}

/// <summary>The media engine's event callback.</summary>
public delegate void MediaEngineNotifyDelegate(MediaEngineEvent mediaEvent, nuint param1, int param2);

/// <summary>The media engine: plays one source and hands its frames over on request. With no
/// decoder behind it, no source ever loads: it has no video, no size and no frame.</summary>
public class IMFMediaEngine : ComObject
{
    internal IMFMediaEngine(MediaEngineNotifyDelegate notify) : base(0) => Notify = notify;

    internal MediaEngineNotifyDelegate Notify { get; }

    internal string? Source { get; private set; }

    public ushort ReadyState { get; }

    public double Duration { get; }

    public double CurrentTime { get; set; }

    public bool Muted { get; set; }

    public bool Loop { get; set; }

    public bool AutoPlay { get; set; }

    public double Volume { get; set; }

    public double DefaultPlaybackRate { get; set; }

    public double PlaybackRate { get; set; }

    public bool HasVideo() => false;

    public Result GetNativeVideoSize(out int cx, out int cy)
    {
        cx = 0;
        cy = 0;
        return Result.Ok;
    }

    public Result SetSource(string url)
    {
        Source = url;
        return Result.Ok;
    }

    public void Play() { }

    public void Pause() { }

    public void Shutdown() { }

    /// <summary>True when a new frame is ready; <paramref name="pts"/> is its presentation time.</summary>
    public bool OnVideoStreamTick(out long pts)
    {
        pts = 0;
        return false;
    }

    public Result TransferVideoFrame(IUnknown dstSurface, VideoNormalizedRect? src, RawRect dst, ColorBgra? borderColor)
        => Result.Ok;
}

public enum MediaEngineCreateFlags
{
    None = 0,
}

public enum MediaEngineEvent
{
    Error = 5,
    LoadedData = 11,
    Canplay = 14,
}

public enum MediaEngineErr
{
    Aborted = 1,
    Network = 2,
    Decode = 3,
    SrcNotSupported = 4,
}

/// <summary>A rectangle in 0..1 coordinates of the video frame.</summary>
public struct VideoNormalizedRect
{
    public float Left;
    public float Top;
    public float Right;
    public float Bottom;
}
