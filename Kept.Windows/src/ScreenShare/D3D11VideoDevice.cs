/*
 * Decodes H.264 Annex B access units into BGRA frames with a Media Foundation decoder transform.
 * It uses a Direct3D 11 device when the transform reports support for one, and software decoding
 * otherwise. H264Decoder owns the COM apartment, the Media Foundation startup and the transform
 * for its whole lifetime. D3D11VideoDevice builds a device manager and hands it to the transform,
 * and MediaFoundation holds the native imports, interface projections and result codes that both
 * use. Each Decode call pushes in one sample and drains every ready frame, converting each from
 * NV12.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Kept.Windows.ScreenShare;

/// <summary>
/// Creates a hardware Direct3D 11 device and passes it to a decoder transform through a DXGI device
/// manager. A null result means hardware decoding is not in use, and the transform stays unchanged.
/// </summary>
internal static class D3D11VideoDevice
{
    private static readonly Guid D3D11Aware = new("206B4FC8-FCF9-4C51-AFE3-9764369E33A0");
    private static readonly Guid MultithreadId = new("9B7E4E00-342C-4106-A19F-4F2704F689F0");
    private const uint HardwareDriver = 1;
    private const uint VideoSupport = 0x0800;
    private const uint SdkVersion = 7;
    private const uint SetD3DManager = 2;

    [DllImport("d3d11.dll", ExactSpelling = true)]
    private static extern int D3D11CreateDevice(
        nint adapter, uint driverType, nint software, uint flags, nint featureLevels,
        uint featureLevelCount, uint sdkVersion, out nint device, out uint featureLevel,
        out nint immediateContext);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateDXGIDeviceManager(out uint token, out DeviceManager manager);

    /// <summary>
    /// Methods are declared in vtable order, so the void placeholders only reserve slots for the
    /// calls that are used. With PreserveSig, ResetDevice returns its HRESULT as an int instead of
    /// throwing.
    /// </summary>
    [ComImport, Guid("EB533D5D-2DB6-40F8-97A9-494692014F07"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface DeviceManager
    {
        void CloseDeviceHandle();
        void GetVideoService();
        void LockDevice();
        void OpenDeviceHandle();
        [PreserveSig] int ResetDevice(nint device, uint token);
    }

    [ComImport, Guid("9B7E4E00-342C-4106-A19F-4F2704F689F0"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface Multithread
    {
        void Enter();
        void Leave();
        [PreserveSig] int SetMultithreadProtected(int enabled);
    }

    /// <summary>
    /// The transform must report a nonzero value for the D3D11 attribute, or nothing is created. On
    /// every path, the local device and context references are released in the finally block. A
    /// manager is returned only when the transform accepted it through ProcessMessage; otherwise it
    /// is released.
    /// </summary>
    internal static DeviceManager? TryAttach(MediaFoundation.Transform transform, MediaFoundation.Attributes attributes)
    {
        if (attributes.GetUInt32(D3D11Aware, out var aware) < 0 || aware == 0)
            return null;
        nint device = nint.Zero;
        nint context = nint.Zero;
        DeviceManager? manager = null;
        bool accepted = false;
        try
        {
            // Uses the default adapter, a hardware driver and the video support flag, with no
            // explicit feature-level list. A failing HRESULT returns null, and the finally block
            // releases whatever was filled in.
            if (D3D11CreateDevice(nint.Zero, HardwareDriver, 0, VideoSupport, 0, 0, SdkVersion,
                out device, out _, out context) < 0)
                return null;
            // Turns on the device's multithread protection before the device is bound to the
            // manager. The raw pointer and its wrapper are released in nested finally blocks, even
            // if the call throws.
            if (Marshal.QueryInterface(device, MultithreadId, out nint multithreadPointer) < 0)
                return null;
            try
            {
                var multithread = (Multithread)Marshal.GetObjectForIUnknown(multithreadPointer);
                try { multithread.SetMultithreadProtected(1); }
                finally { MediaFoundation.Release(multithread); }
            }
            finally { Marshal.Release(multithreadPointer); }
            // ResetDevice binds the device to the manager using the token returned with it. If
            // either step fails, accepted stays false, and the finally block releases the manager.
            if (MFCreateDXGIDeviceManager(out uint token, out manager) < 0 ||
                manager.ResetDevice(device, token) < 0)
                return null;
            // ProcessMessage takes a raw IUnknown pointer. The pointer obtained here holds its own
            // reference and is released right after the call.
            nint managerPointer = Marshal.GetIUnknownForObject(manager);
            try { accepted = transform.ProcessMessage(SetD3DManager, managerPointer) >= 0; }
            finally { Marshal.Release(managerPointer); }
            return accepted ? manager : null;
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
        finally
        {
            if (!accepted) MediaFoundation.Release(manager);
            if (context != nint.Zero) Marshal.Release(context);
            if (device != nint.Zero) Marshal.Release(device);
        }
    }
}

/// <summary>
/// Wraps one decoder transform set to a fixed input size. The expected order is construct, call
/// Decode repeatedly, then Dispose. Calling Decode after Dispose throws, because transform is null.
/// </summary>
internal sealed class H264Decoder : IDisposable
{
    private MediaFoundation.Transform? transform;
    private D3D11VideoDevice.DeviceManager? deviceManager;
    private bool comInitialized;
    private bool started;
    private bool bt709;
    private readonly int width;
    private readonly int height;
    private int outputWidth;
    private int outputHeight;
    private int stride;
    internal bool UsesD3D11 => deviceManager is not null;

    /// <summary>
    /// Any failure after COM and Media Foundation start runs Dispose before rethrowing. The flags
    /// that record what was started make sure only that work is undone.
    /// </summary>
    internal H264Decoder(int width, int height)
    {
        this.width = width;
        this.height = height;
        try
        {
            // S_OK and S_FALSE both need a CoUninitialize; RPC_E_CHANGED_MODE leaves the thread's
            // apartment as it was, with nothing to undo.
            int hr = MediaFoundation.CoInitializeEx(0, 0);
            if (hr != unchecked((int)0x80010106))
            {
                MediaFoundation.Check(hr);
                comInitialized = true;
            }
            MediaFoundation.Check(MediaFoundation.MFStartup(0x00020070, 0));
            started = true;
            // Any exception from the hardware path, including a failed type negotiation, leads to
            // a full software retry on a fresh transform. If the retry also fails, the outer catch
            // runs.
            try { Configure(allowD3D11: true); }
            catch
            {
                // Hardware decoding couldn't be set up; the software decoder is tried instead.
                ReleaseTransform();
                Configure(allowD3D11: false);
            }
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Creates the decoder from its class ID and sets low latency. If the transform exposes no
    /// attributes, both low latency and the D3D11 attempt are skipped. It then sets the input type,
    /// negotiates NV12 output and sends two stream messages. A failing HRESULT at any step throws
    /// to the constructor.
    /// </summary>
    private void Configure(bool allowD3D11)
    {
        transform = (MediaFoundation.Transform)Activator.CreateInstance(Type.GetTypeFromCLSID(MediaFoundation.Decoder, true))!;
        if (transform.GetAttributes(out var attributes) >= 0)
        {
            try
            {
                attributes.SetUInt32(MediaFoundation.LowLatency, 1);
                if (allowD3D11)
                    deviceManager = D3D11VideoDevice.TryAttach(transform, attributes);
            }
            finally { MediaFoundation.Release(attributes); }
        }
        MediaFoundation.Check(MediaFoundation.MFCreateMediaType(out var inputType));
        try
        {
            MediaFoundation.Check(inputType.SetGuid(MediaFoundation.MajorType, MediaFoundation.Video));
            MediaFoundation.Check(inputType.SetGuid(MediaFoundation.Subtype, MediaFoundation.H264));
            // The frame size packs width into the high 32 bits and height into the low 32. For
            // example, 1920x1080 becomes (1920 << 32) | 1080.
            MediaFoundation.Check(inputType.SetUInt64(MediaFoundation.FrameSize, ((ulong)(uint)width << 32) | (uint)height));
            // The frame rate is the ratio 30/1, which matches the 333,333 duration given to each
            // sample in Decode.
            MediaFoundation.Check(inputType.SetUInt64(MediaFoundation.FrameRate, (30UL << 32) | 1UL));
            MediaFoundation.Check(MediaFoundation.SetInput(transform, inputType));
        }
        finally { MediaFoundation.Release(inputType); }
        SelectOutput();
        MediaFoundation.Check(transform.ProcessMessage(0x10000000u, 0));
        MediaFoundation.Check(transform.ProcessMessage(0x10000003u, 0));
    }

    /// <summary>
    /// Walks the transform's output types by index until it finds NV12, and throws if the list runs
    /// out first. It also runs again after a stream change, refreshing the output size, stride and
    /// matrix flag. The finally block releases both the wrapper and the raw pointer on every
    /// iteration, including after continue and return.
    /// </summary>
    private void SelectOutput()
    {
        var current = transform!;
        for (uint index = 0; ; index++)
        {
            int hr = current.GetOutputAvailableType(0, index, out nint pointer);
            if (hr == MediaFoundation.NoMoreTypes) throw new InvalidDataException("The H.264 decoder did not offer NV12.");
            MediaFoundation.Check(hr);
            MediaFoundation.Attributes? type = null;
            try
            {
                type = (MediaFoundation.Attributes)Marshal.GetObjectForIUnknown(pointer);
                MediaFoundation.Check(type.GetGuid(MediaFoundation.Subtype, out var subtype));
                if (subtype != MediaFoundation.Nv12) continue;
                MediaFoundation.Check(current.SetOutputType(0, pointer, 0));
                MediaFoundation.Check(type.GetUInt64(MediaFoundation.FrameSize, out ulong size));
                // The output size can differ from the configured width and height. Read rejects
                // frames whose output size is smaller than the configured one.
                outputWidth = (int)(size >> 32);
                outputHeight = (int)(size & uint.MaxValue);
                // Falls back to the output width when no default stride is reported. A stored
                // value above int.MaxValue turns negative in the cast, and Read then rejects
                // frames.
                stride = type.GetUInt32(MediaFoundation.DefaultStride, out uint value) >= 0 ? (int)value : outputWidth;
                // Set only when the matrix attribute is present and equals 1. A missing attribute
                // leaves it false.
                bt709 = type.GetUInt32(MediaFoundation.YuvMatrix, out uint matrix) >= 0 && matrix == 1;
                return;
            }
            finally
            {
                MediaFoundation.Release(type);
                Marshal.Release(pointer);
            }
        }
    }

    /// <summary>
    /// Returns the newest BGRA frame produced by this call, or null if the decoder needs more input
    /// first. The pts value is scaled into the sample time.
    /// </summary>
    internal byte[]? Decode(byte[] annexB, ulong pts)
    {
        var active = transform!;
        MediaFoundation.Check(MediaFoundation.MFCreateSample(out var sample));
        byte[]? drained = null;
        try
        {
            MediaFoundation.Check(MediaFoundation.MFCreateMemoryBuffer(annexB.Length, out var buffer));
            try
            {
                MediaFoundation.Check(buffer.Lock(out nint destination, out _, out _));
                try { Marshal.Copy(annexB, 0, destination, annexB.Length); }
                finally { buffer.Unlock(); }
                MediaFoundation.Check(buffer.SetCurrentLength(annexB.Length));
                MediaFoundation.Check(sample.AddBuffer(buffer));
            }
            finally { MediaFoundation.Release(buffer); }
            // Caps pts at long.MaxValue / 10 so that multiplying by ten cannot overflow. For
            // example, a pts of 3 becomes a sample time of 30.
            MediaFoundation.Check(sample.SetSampleTime((long)Math.Min(pts, (ulong)long.MaxValue / 10) * 10));
            // Media Foundation expresses durations in 100-nanosecond units, so 333,333 is one
            // frame at 30 per second.
            MediaFoundation.Check(sample.SetSampleDuration(333_333));
            int hr = active.ProcessInput(0, sample, 0);
            // A transform that refuses input is drained first, then given the same sample once
            // more. A second refusal throws through Check.
            if (hr == MediaFoundation.NotAccepting)
            {
                drained = Drain();
                hr = active.ProcessInput(0, sample, 0);
            }
            MediaFoundation.Check(hr);
        }
        finally { MediaFoundation.Release(sample); }
        // Prefers a frame from the final drain and keeps the one from the first drain only when
        // the final drain produced none.
        return Drain() ?? drained;
    }

    /// <summary>
    /// Pulls output until the transform asks for more input, so each decoded frame replaces the
    /// previous result and only the last one is returned. When the transform does not allocate its
    /// own samples, an aligned buffer of the size it reports is allocated on each pass.
    /// </summary>
    private byte[]? Drain()
    {
        byte[]? result = null;
        var active = transform!;
        while (true)
        {
            MediaFoundation.Check(active.GetOutputStreamInfo(0, out var info));
            MediaFoundation.Sample? caller = null;
            var output = default(MediaFoundation.Output);
            var callerPointer = nint.Zero;
            try
            {
                if ((info.Flags & MediaFoundation.ProvidesSamples) == 0)
                {
                    MediaFoundation.Check(MediaFoundation.MFCreateSample(out caller));
                    // Converts the reported alignment into a mask. An alignment of 16 gives 15,
                    // and 0 stays 0.
                    MediaFoundation.Check(MediaFoundation.MFCreateAlignedMemoryBuffer(
                        info.Size,
                        info.Alignment == 0 ? 0 : info.Alignment - 1,
                        out var callerBuffer));
                    try { MediaFoundation.Check(caller.AddBuffer(callerBuffer)); }
                    finally { MediaFoundation.Release(callerBuffer); }
                    // Keeps the raw pointer so the code can tell whether the transform returned
                    // this sample or a different one. That reference is released in the finally
                    // block.
                    output.Sample = callerPointer = MediaFoundation.SamplePointer(caller);
                }
                int hr = active.ProcessOutput(0, 1, ref output, out _);
                if (hr == MediaFoundation.NeedMoreInput) return result;
                // After a stream change, renegotiates the output type and loops again. The finally
                // block releases this pass's sample, and the next pass allocates one using the new
                // stream info.
                if (hr == MediaFoundation.StreamChange)
                {
                    SelectOutput();
                    continue;
                }
                MediaFoundation.Check(hr);
                if (output.Sample == 0) return result;
                // Reuses the caller's own wrapper when the transform wrote into the supplied
                // sample. Otherwise it wraps the pointer the transform returned and releases that
                // wrapper after reading.
                var provided = callerPointer == output.Sample && caller is not null
                    ? caller : (MediaFoundation.Sample)Marshal.GetObjectForIUnknown(output.Sample);
                try
                {
                    // A frame that Read rejects yields null, and the previous result is kept.
                    result = Read(provided) ?? result;
                    continue;
                }
                finally
                {
                    if (!ReferenceEquals(provided, caller)) MediaFoundation.Release(provided);
                }
            }
            finally
            {
                // Releases the event collection and any sample pointer the transform allocated on
                // every exit, including return, continue and throw. The caller-sample references
                // are released separately in the lines below.
                if (output.Events != 0) Marshal.Release(output.Events);
                if (output.Sample != nint.Zero && output.Sample != callerPointer) Marshal.Release(output.Sample);
                if (callerPointer != 0) Marshal.Release(callerPointer);
                MediaFoundation.Release(caller);
            }
        }
    }

    /// <summary>
    /// Copies one NV12 sample into managed memory and converts it to a width x height BGRA frame.
    /// Returns null when the negotiated geometry is out of range, which silently drops that frame.
    /// </summary>
    private byte[]? Read(MediaFoundation.Sample decoded)
    {
        // Accepted ranges are: output size at least the configured size and at most 4096 on each
        // side, and stride between the output width and 8192.
        if (outputWidth < width || outputHeight < height || outputWidth > 4096 || outputHeight > 4096 || stride < outputWidth || stride > 8192)
            return null;
        MediaFoundation.Check(decoded.ConvertToContiguousBuffer(out var buffer));
        try
        {
            byte[] data;
            int effectiveStride;
            // Casting the COM wrapper to Buffer2D queries for the 2D interface. When that
            // succeeds, the contiguous copy packs rows tightly, which is why the stride becomes
            // the output width.
            if (buffer is MediaFoundation.Buffer2D buffer2d)
            {
                MediaFoundation.Check(buffer2d.GetContiguousLength(out int contiguousLength));
                // The upper bound is computed in long and allows twice the luma plane, which is
                // more than NV12's one and a half. For example, a stride of 1920 and a height of
                // 1088 cap the buffer at 4,177,920 bytes.
                if (contiguousLength <= 0 || contiguousLength > (long)stride * outputHeight * 2) throw new InvalidDataException("Invalid NV12 buffer size.");
                data = new byte[contiguousLength];
                var pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
                try { MediaFoundation.Check(buffer2d.ContiguousCopyTo(pinned.AddrOfPinnedObject(), contiguousLength)); }
                finally { pinned.Free(); }
                effectiveStride = outputWidth;
            }
            else
            {
                MediaFoundation.Check(buffer.Lock(out nint bytes, out _, out int length));
                try
                {
                    if (length <= 0 || length > (long)stride * outputHeight * 2) throw new InvalidDataException("Invalid NV12 buffer size.");
                    data = new byte[length];
                    Marshal.Copy(bytes, data, 0, length);
                }
                finally { buffer.Unlock(); }
                // The locked buffer keeps the transform's row layout, so the negotiated stride is
                // used.
                effectiveStride = stride;
            }
            // Four bytes per pixel, so 1920x1080 needs 8,294,400 bytes. The checked multiplication
            // throws on overflow instead of wrapping.
            byte[] frame = new byte[checked(width * height * 4)];
            Core.Nv12.ToBgra(data, effectiveStride, outputHeight, width, height, bt709, frame);
            return frame;
        }
        finally { MediaFoundation.Release(buffer); }
    }

    /// <summary>
    /// Clears both fields so that a later Dispose or Configure sees nothing left to release.
    /// </summary>
    private void ReleaseTransform()
    {
        MediaFoundation.Release(transform); transform = null;
        MediaFoundation.Release(deviceManager); deviceManager = null;
    }

    /// <summary>
    /// Releases in reverse order of setup: first the transform and manager, then Media Foundation,
    /// then COM. Each flag is cleared, so a second call skips work already done.
    /// </summary>
    public void Dispose()
    {
        ReleaseTransform();
        if (started) { started = false; MediaFoundation.MFShutdown(); }
        if (comInitialized) { comInitialized = false; MediaFoundation.CoUninitialize(); }
    }
}

/// <summary>
/// Holds the Media Foundation and COM entry points, the result codes and attribute keys the decoder
/// compares against, and minimal interface projections.
/// </summary>
internal static class MediaFoundation
{
    internal const int NoMoreTypes = unchecked((int)0xC00D36B9);
    internal const int NotAccepting = unchecked((int)0xC00D36B5);
    internal const int StreamChange = unchecked((int)0xC00D6D61);
    internal const int NeedMoreInput = unchecked((int)0xC00D6D72);
    internal const uint ProvidesSamples = 0x100;
    internal static readonly Guid Decoder = new("62CE7E72-4C71-4D20-B15D-452831A87D9D");
    internal static readonly Guid MajorType = new("48EBA18E-F8C9-4687-BF11-0A74C9F96A8F");
    internal static readonly Guid Subtype = new("F7E34C9A-42E8-4714-B74B-CB29D72C35E5");
    internal static readonly Guid FrameSize = new("1652C33D-D6B2-4012-B834-72030849A37D");
    internal static readonly Guid FrameRate = new("C459A2E8-3D2C-4E44-B132-FEE5156C7BB0");
    internal static readonly Guid YuvMatrix = new("3E23D450-2C75-4D25-A00E-B91670D12327");
    internal static readonly Guid DefaultStride = new("644B4E48-1E02-4516-B0EB-C01CA9D49AC6");
    internal static readonly Guid LowLatency = new("9C27891A-ED7A-40E1-88E8-B22727A024EE");
    internal static readonly Guid Video = new("73646976-0000-0010-8000-00AA00389B71");
    internal static readonly Guid H264 = new("34363248-0000-0010-8000-00AA00389B71");
    internal static readonly Guid Nv12 = new("3231564E-0000-0010-8000-00AA00389B71");

    [DllImport("ole32.dll", ExactSpelling = true)]
    internal static extern int CoInitializeEx(nint reserved, uint mode);
    [DllImport("ole32.dll", ExactSpelling = true)]
    internal static extern void CoUninitialize();
    [DllImport("mfplat.dll", ExactSpelling = true)]
    internal static extern int MFStartup(int version, int flags);
    [DllImport("mfplat.dll", ExactSpelling = true)]
    internal static extern int MFShutdown();
    [DllImport("mfplat.dll", ExactSpelling = true)]
    internal static extern int MFCreateMediaType(out Attributes type);
    [DllImport("mfplat.dll", ExactSpelling = true)]
    internal static extern int MFCreateSample(out Sample sample);
    [DllImport("mfplat.dll", ExactSpelling = true)]
    internal static extern int MFCreateMemoryBuffer(int length, out Buffer buffer);
    [DllImport("mfplat.dll", ExactSpelling = true)]
    internal static extern int MFCreateAlignedMemoryBuffer(uint length, uint alignmentMask, out Buffer buffer);

    /// <summary>
    /// Throws only for failing HRESULTs. Success codes pass through unchanged.
    /// </summary>
    internal static void Check(int result) => Marshal.ThrowExceptionForHR(result);
    /// <summary>
    /// Drops the runtime wrapper's reference and ignores null, so cleanup paths can pass fields
    /// that may never have been set.
    /// </summary>
    internal static void Release(object? value) { if (value != null) Marshal.ReleaseComObject(value); }

    /// <summary>
    /// Queries the attributes object for the media type interface, because SetInputType takes that
    /// raw pointer. Returns the HRESULT instead of throwing, and both temporary references are
    /// released.
    /// </summary>
    internal static int SetInput(Transform transform, Attributes type)
    {
        var mediaTypeId = new Guid("44AE0FA8-EA31-4109-8D2E-4CAE4997C555");
        nint unknown = Marshal.GetIUnknownForObject(type);
        try
        {
            Check(Marshal.QueryInterface(unknown, mediaTypeId, out nint mediaType));
            try { return transform.SetInputType(0, mediaType, 0); }
            finally { Marshal.Release(mediaType); }
        }
        finally { Marshal.Release(unknown); }
    }

    /// <summary>
    /// Returns a raw Sample interface pointer that carries its own reference. The caller must
    /// release that pointer, as Drain does in its finally block.
    /// </summary>
    internal static nint SamplePointer(Sample sample)
    {
        var guid = typeof(Sample).GUID;
        nint unknown = Marshal.GetIUnknownForObject(sample);
        try { Check(Marshal.QueryInterface(unknown, guid, out nint pointer)); return pointer; }
        finally { Marshal.Release(unknown); }
    }

    /// <summary>
    /// As with the other projections, members follow vtable order. Only the PreserveSig members are
    /// called, and they return HRESULTs.
    /// </summary>
    [ComImport, Guid("2CD2D921-C447-44A7-A13C-4ADABFC247E3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Attributes
    {
        void GetItem(); void GetItemType(); void CompareItem(); void Compare();
        [PreserveSig] int GetUInt32(in Guid key, out uint value);
        [PreserveSig] int GetUInt64(in Guid key, out ulong value);
        void GetDouble();
        [PreserveSig] int GetGuid(in Guid key, out Guid value);
        void GetStringLength(); void GetString(); void GetAllocatedString();
        void GetBlobSize(); void GetBlob(); void GetAllocatedBlob(); void GetUnknown();
        void SetItem(); void DeleteItem(); void DeleteAllItems();
        [PreserveSig] int SetUInt32(in Guid key, uint value);
        [PreserveSig] int SetUInt64(in Guid key, ulong value);
        void SetDouble();
        [PreserveSig] int SetGuid(in Guid key, in Guid value);
    }

    [ComImport, Guid("045FA593-8799-42B8-BC8D-8968C6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Buffer
    {
        [PreserveSig] int Lock(out nint bytes, out int capacity, out int length);
        [PreserveSig] int Unlock();
        void GetCurrentLength();
        [PreserveSig] int SetCurrentLength(int length);
    }

    [ComImport, Guid("7DC9D5F9-9ED9-44EC-9BBF-0600BB589FBB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Buffer2D
    {
        void Lock2D();
        void Unlock2D();
        void GetScanline0AndPitch();
        void IsContiguousFormat();
        [PreserveSig] int GetContiguousLength(out int length);
        [PreserveSig] int ContiguousCopyTo(nint destination, int length);
    }

    /// <summary>
    /// Mirrors the per-stream record that ProcessOutput fills in. The transform may place new
    /// sample and event pointers here, and the caller must release them.
    /// </summary>
    internal struct Output
    {
        internal uint Stream;
        internal nint Sample;
        internal uint Status;
        internal nint Events;
    }

    /// <summary>
    /// Receives the output stream's flags, required buffer size and alignment. Drain uses these to
    /// decide whether to allocate a sample and how large to make it.
    /// </summary>
    internal struct OutputInfo
    {
        internal uint Flags;
        internal uint Size;
        internal uint Alignment;
    }

    [ComImport, Guid("C40A00F2-B93A-4D80-AE8C-5A1C634F58E4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Sample
    {
        void GetItem(); void GetItemType(); void CompareItem(); void Compare();
        void GetUInt32(); void GetUInt64(); void GetDouble(); void GetGuid();
        void GetStringLength(); void GetString(); void GetAllocatedString();
        void GetBlobSize(); void GetBlob(); void GetAllocatedBlob(); void GetUnknown();
        void SetItem(); void DeleteItem(); void DeleteAllItems();
        void SetUInt32(); void SetUInt64(); void SetDouble(); void SetGuid();
        void SetString(); void SetBlob(); void SetUnknown();
        void LockStore(); void UnlockStore(); void GetCount(); void GetItemByIndex(); void CopyAllItems();
        void GetSampleFlags(); void SetSampleFlags();
        void GetSampleTime();
        [PreserveSig] int SetSampleTime(long time);
        void GetSampleDuration();
        [PreserveSig] int SetSampleDuration(long duration);
        void GetBufferCount();
        [PreserveSig] int GetBufferByIndex(uint index, out Buffer buffer);
        [PreserveSig] int ConvertToContiguousBuffer(out Buffer buffer);
        [PreserveSig] int AddBuffer(Buffer buffer);
    }

    /// <summary>
    /// Only the PreserveSig members are called. Their HRESULTs let Decode and Drain branch on codes
    /// such as NotAccepting, NeedMoreInput and StreamChange without catching exceptions.
    /// </summary>
    [ComImport, Guid("BF94C121-5B05-4E6F-8000-BA598961414D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Transform
    {
        void GetStreamLimits(); void GetStreamCount(); void GetStreamIDs();
        void GetInputStreamInfo();
        [PreserveSig] int GetOutputStreamInfo(uint stream, out OutputInfo info);
        [PreserveSig] int GetAttributes(out Attributes attributes);
        void GetInputStreamAttributes(); void GetOutputStreamAttributes();
        void DeleteInputStream(); void AddInputStreams(); void GetInputAvailableType();
        [PreserveSig] int GetOutputAvailableType(uint stream, uint index, out nint type);
        [PreserveSig] int SetInputType(uint stream, nint type, uint flags);
        [PreserveSig] int SetOutputType(uint stream, nint type, uint flags);
        void GetInputCurrentType(); void GetOutputCurrentType();
        void GetInputStatus(); void GetOutputStatus(); void SetOutputBounds(); void ProcessEvent();
        [PreserveSig] int ProcessMessage(uint message, nint parameter);
        [PreserveSig] int ProcessInput(uint stream, Sample sample, uint flags);
        [PreserveSig] int ProcessOutput(uint flags, uint count, ref Output output, out uint status);
    }
}
