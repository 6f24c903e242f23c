// Stand-in for Vortice.MediaFoundation, which the registry does not serve: IMFAttributes and the
// interfaces derived from it, with only the members CyvaRex.Capture calls. Vtable slots follow
// mfobjects.h (IMFAttributes holds slots 3 to 32). Windows only.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>
/// Of the IMFAttributes methods, this stub binds only the UINT32, UINT64, GUID and allocated-string
/// getters and the UINT32, UINT64 and GUID setters; it has no blob, double, string-setter, unknown,
/// item-enumeration, locking or copying calls.
/// </summary>
public unsafe class IMFAttributes : ComObject
{
    public IMFAttributes(nint nativePointer)
        : base(nativePointer)
    {
    }

    /// <summary>IMFAttributes::GetUINT32.</summary>
    public Result GetUInt32(Guid key, out uint value)
    {
        uint result = 0;
        Result hr = ((delegate* unmanaged[Stdcall]<nint, Guid*, uint*, int>)Vtbl.Slot(this, 7))(NativePointer, &key, &result);
        value = result;
        return hr;
    }

    /// <summary>IMFAttributes::GetUINT64.</summary>
    public ulong GetUInt64(Guid key)
    {
        ulong result;
        ((Result)((delegate* unmanaged[Stdcall]<nint, Guid*, ulong*, int>)Vtbl.Slot(this, 8))(NativePointer, &key, &result)).CheckError();
        return result;
    }

    /// <summary>IMFAttributes::GetGUID.</summary>
    public Guid GetGUID(Guid key)
    {
        Guid result;
        ((Result)((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)Vtbl.Slot(this, 10))(NativePointer, &key, &result)).CheckError();
        return result;
    }

    /// <summary>IMFAttributes::GetAllocatedString.</summary>
    public string GetString(Guid key)
    {
        char* text;
        uint length;
        ((Result)((delegate* unmanaged[Stdcall]<nint, Guid*, char**, uint*, int>)Vtbl.Slot(this, 13))(NativePointer, &key, &text, &length)).CheckError();
        try
        {
            return new string(text, 0, (int)length);
        }
        finally
        {
            Marshal.FreeCoTaskMem((nint)text);
        }
    }

    /// <summary>IMFAttributes::SetUINT32.</summary>
    public Result Set(Guid key, uint value) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, uint, int>)Vtbl.Slot(this, 21))(NativePointer, &key, value);

    /// <summary>IMFAttributes::SetUINT64.</summary>
    public Result Set(Guid key, ulong value) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, ulong, int>)Vtbl.Slot(this, 22))(NativePointer, &key, value);

    /// <summary>IMFAttributes::SetGUID.</summary>
    public Result Set(Guid key, Guid value) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)Vtbl.Slot(this, 24))(NativePointer, &key, &value);
}

public class IMFMediaType : IMFAttributes
{
    public IMFMediaType(nint nativePointer)
        : base(nativePointer)
    {
    }
}

public unsafe class IMFActivate : IMFAttributes
{
    public IMFActivate(nint nativePointer)
        : base(nativePointer)
    {
    }

    /// <summary>IMFActivate::ActivateObject for the interface <typeparamref name="T"/> names.</summary>
    public T ActivateObject<T>() where T : ComObject
    {
        var iid = typeof(T).GUID;
        nint pointer;
        ((Result)((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)Vtbl.Slot(this, 33))(NativePointer, &iid, &pointer)).CheckError();
        return MarshallingHelpers.FromPointer<T>(pointer)!;
    }
}

public unsafe class IMFSample : IMFAttributes
{
    public IMFSample(nint nativePointer)
        : base(nativePointer)
    {
    }

    /// <summary>IMFSample::GetSampleTime / SetSampleTime, in 100 ns units.</summary>
    public long SampleTime
    {
        get
        {
            long value;
            ((Result)((delegate* unmanaged[Stdcall]<nint, long*, int>)Vtbl.Slot(this, 35))(NativePointer, &value)).CheckError();
            return value;
        }
        set => ((Result)((delegate* unmanaged[Stdcall]<nint, long, int>)Vtbl.Slot(this, 36))(NativePointer, value)).CheckError();
    }

    /// <summary>IMFSample::SetSampleDuration, in 100 ns units.</summary>
    public long SampleDuration
    {
        // Only the setter is defined here, while IMFSample::GetSampleDuration exists in Media
        // Foundation, so the duration cannot be read back through this stub.
        set => ((Result)((delegate* unmanaged[Stdcall]<nint, long, int>)Vtbl.Slot(this, 38))(NativePointer, value)).CheckError();
    }

    /// <summary>IMFSample::ConvertToContiguousBuffer.</summary>
    public IMFMediaBuffer ConvertToContiguousBuffer()
    {
        nint pointer;
        ((Result)((delegate* unmanaged[Stdcall]<nint, nint*, int>)Vtbl.Slot(this, 41))(NativePointer, &pointer)).CheckError();
        return new IMFMediaBuffer(pointer);
    }

    /// <summary>IMFSample::AddBuffer; the sample keeps its own reference.</summary>
    public void AddBuffer(IMFMediaBuffer buffer) =>
        ((Result)((delegate* unmanaged[Stdcall]<nint, nint, int>)Vtbl.Slot(this, 42))(NativePointer, buffer.NativePointer)).CheckError();
}

public unsafe class IMFMediaEvent : IMFAttributes
{
    public IMFMediaEvent(nint nativePointer)
        : base(nativePointer)
    {
    }

    /// <summary>IMFMediaEvent::GetType (MediaEventType).</summary>
    public int EventType
    {
        get
        {
            int value;
            ((Result)((delegate* unmanaged[Stdcall]<nint, int*, int>)Vtbl.Slot(this, 33))(NativePointer, &value)).CheckError();
            return value;
        }
    }

    /// <summary>IMFMediaEvent::GetStatus: the HRESULT the event carries.</summary>
    public Result Status
    {
        get
        {
            int value;
            ((Result)((delegate* unmanaged[Stdcall]<nint, int*, int>)Vtbl.Slot(this, 35))(NativePointer, &value)).CheckError();
            return value;
        }
    }
}
