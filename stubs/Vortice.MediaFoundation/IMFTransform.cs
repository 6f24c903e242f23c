// Stand-in for Vortice.MediaFoundation, which the registry does not serve: IMFTransform, the media
// buffer, the event generator and shutdown interfaces, with only the members CyvaRex.Capture calls.
// Vtable slots follow mftransform.h, mfobjects.h and mfidl.h. Windows only.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>MFT_MESSAGE_TYPE.</summary>
public enum TMessageType
{
    /// <summary>
    /// Only four MFT_MESSAGE_TYPE values are defined here; Media Foundation also has others, such
    /// as the drain command and the Direct3D-manager message, which this stub cannot send.
    /// </summary>
    MessageCommandFlush = 0,
    MessageNotifyBeginStreaming = 0x10000000,
    MessageNotifyEndOfStream = 0x10000002,
    MessageNotifyStartOfStream = 0x10000003,
}

/// <summary>_MFT_PROCESS_OUTPUT_FLAGS.</summary>
[Flags]
public enum ProcessOutputFlags
{
    /// <summary>
    /// Only None is defined here; the Media Foundation flags that discard output when no buffer is
    /// given and that regenerate the last output have no member in this stub.
    /// </summary>
    None = 0,
}

/// <summary>MFT_OUTPUT_STREAM_INFO.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct OutputStreamInfo
{
    public int Flags;
    public int Size;
    public int Alignment;
}

/// <summary>MFT_OUTPUT_DATA_BUFFER with managed wrappers; the caller releases what comes back.</summary>
public struct OutputDataBuffer
{
    /// <summary>
    /// Unlike MFT_OUTPUT_DATA_BUFFER, this has no Status field, so the per-buffer status the
    /// transform writes into the native struct is not returned by ProcessOutput.
    /// </summary>
    public int StreamID;
    public IMFSample? Sample;
    public IMFCollection? Events;
}

public class IMFCollection : ComObject
{
    public IMFCollection(nint nativePointer)
        : base(nativePointer)
    {
    }
}

[Guid("bf94c121-5b05-4e6f-8000-ba598961414d")]
public unsafe class IMFTransform : ComObject
{
    public IMFTransform(nint nativePointer)
        : base(nativePointer)
    {
    }

    /// <summary>IMFTransform::GetOutputStreamInfo.</summary>
    public OutputStreamInfo GetOutputStreamInfo(int outputStreamId)
    {
        OutputStreamInfo info;
        ((Result)((delegate* unmanaged[Stdcall]<nint, int, OutputStreamInfo*, int>)Vtbl.Slot(this, 7))(NativePointer, outputStreamId, &info)).CheckError();
        return info;
    }

    /// <summary>IMFTransform::GetAttributes; throws when the transform has none.</summary>
    public IMFAttributes Attributes
    {
        get
        {
            nint pointer;
            ((Result)((delegate* unmanaged[Stdcall]<nint, nint*, int>)Vtbl.Slot(this, 8))(NativePointer, &pointer)).CheckError();
            return new IMFAttributes(pointer);
        }
    }

    /// <summary>IMFTransform::GetOutputAvailableType; throws past the last type.</summary>
    public IMFMediaType GetOutputAvailableType(int outputStreamId, int typeIndex)
    {
        nint pointer;
        ((Result)((delegate* unmanaged[Stdcall]<nint, int, int, nint*, int>)Vtbl.Slot(this, 14))(NativePointer, outputStreamId, typeIndex, &pointer)).CheckError();
        return new IMFMediaType(pointer);
    }

    /// <summary>IMFTransform::SetInputType.</summary>
    public void SetInputType(int inputStreamId, IMFMediaType type, int flags) =>
        ((Result)((delegate* unmanaged[Stdcall]<nint, int, nint, int, int>)Vtbl.Slot(this, 15))(NativePointer, inputStreamId, type.NativePointer, flags)).CheckError();

    /// <summary>IMFTransform::SetOutputType.</summary>
    public void SetOutputType(int outputStreamId, IMFMediaType type, int flags) =>
        ((Result)((delegate* unmanaged[Stdcall]<nint, int, nint, int, int>)Vtbl.Slot(this, 16))(NativePointer, outputStreamId, type.NativePointer, flags)).CheckError();

    /// <summary>IMFTransform::ProcessMessage.</summary>
    public void ProcessMessage(TMessageType message, UIntPtr param) =>
        ((Result)((delegate* unmanaged[Stdcall]<nint, TMessageType, nuint, int>)Vtbl.Slot(this, 23))(NativePointer, message, param)).CheckError();

    /// <summary>IMFTransform::ProcessInput.</summary>
    public void ProcessInput(int inputStreamId, IMFSample sample, int flags) =>
        ((Result)((delegate* unmanaged[Stdcall]<nint, int, nint, int, int>)Vtbl.Slot(this, 24))(NativePointer, inputStreamId, sample.NativePointer, flags)).CheckError();

    /// <summary>
    /// IMFTransform::ProcessOutput for one buffer. The result is returned, not thrown, because
    /// MF_E_TRANSFORM_NEED_MORE_INPUT and MF_E_TRANSFORM_STREAM_CHANGE are part of the normal flow.
    /// A sample the transform returns in place of the caller's gets a wrapper of its own.
    /// </summary>
    public Result ProcessOutput(ProcessOutputFlags flags, int outputBufferCount, ref OutputDataBuffer outputSamples, out int status)
    {
        nint callerSample = outputSamples.Sample?.NativePointer ?? 0;
        var native = new NativeOutputDataBuffer { StreamId = outputSamples.StreamID, Sample = callerSample };
        int processStatus;
        Result result = ((delegate* unmanaged[Stdcall]<nint, ProcessOutputFlags, int, NativeOutputDataBuffer*, int*, int>)Vtbl.Slot(this, 25))(
            NativePointer, flags, outputBufferCount, &native, &processStatus);
        status = processStatus;
        if (native.Sample != callerSample)
        {
            outputSamples.Sample = native.Sample != 0 ? new IMFSample(native.Sample) : null;
        }
        outputSamples.Events = native.Events != 0 ? new IMFCollection(native.Events) : null;
        return result;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeOutputDataBuffer
    {
        public int StreamId;
        public nint Sample;
        public int Status;
        public nint Events;
    }
}

public unsafe class IMFMediaBuffer : ComObject
{
    public IMFMediaBuffer(nint nativePointer)
        : base(nativePointer)
    {
    }

    /// <summary>IMFMediaBuffer::Lock.</summary>
    public void Lock(out nint buffer, out int maxLength, out int currentLength)
    {
        nint data;
        int max, current;
        ((Result)((delegate* unmanaged[Stdcall]<nint, nint*, int*, int*, int>)Vtbl.Slot(this, 3))(NativePointer, &data, &max, &current)).CheckError();
        buffer = data;
        maxLength = max;
        currentLength = current;
    }

    /// <summary>IMFMediaBuffer::Unlock.</summary>
    public void Unlock() =>
        ((Result)((delegate* unmanaged[Stdcall]<nint, int>)Vtbl.Slot(this, 4))(NativePointer)).CheckError();

    /// <summary>IMFMediaBuffer::SetCurrentLength.</summary>
    public int CurrentLength
    {
        // Only the setter is defined here, while Media Foundation also has GetCurrentLength, so
        // the length can be read only through Lock in this stub.
        set => ((Result)((delegate* unmanaged[Stdcall]<nint, int, int>)Vtbl.Slot(this, 6))(NativePointer, value)).CheckError();
    }
}

[Guid("2cd0bd52-bcd5-4b89-b62c-eadc0c031e7d")]
public unsafe class IMFMediaEventGenerator : ComObject
{
    public IMFMediaEventGenerator(nint nativePointer)
        : base(nativePointer)
    {
    }

    /// <summary>
    /// IMFMediaEventGenerator::GetEvent. The result is returned, not thrown, because with
    /// MF_EVENT_FLAG_NO_WAIT an empty queue (MF_E_NO_EVENTS_AVAILABLE) is normal.
    /// </summary>
    public Result GetEvent(int flags, out IMFMediaEvent? mediaEvent)
    {
        nint pointer = 0;
        Result result = ((delegate* unmanaged[Stdcall]<nint, int, nint*, int>)Vtbl.Slot(this, 3))(NativePointer, flags, &pointer);
        mediaEvent = result.Success && pointer != 0 ? new IMFMediaEvent(pointer) : null;
        return result;
    }
}

[Guid("97ec2ea4-0e42-4937-97ac-9d6d328824e1")]
public unsafe class IMFShutdown : ComObject
{
    public IMFShutdown(nint nativePointer)
        : base(nativePointer)
    {
    }

    /// <summary>IMFShutdown::Shutdown.</summary>
    public void Shutdown() =>
        ((Result)((delegate* unmanaged[Stdcall]<nint, int>)Vtbl.Slot(this, 3))(NativePointer)).CheckError();
}
