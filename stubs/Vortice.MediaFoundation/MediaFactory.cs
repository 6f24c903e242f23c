// Stand-in for Vortice.MediaFoundation, which the registry does not serve: the mfplat.dll
// functions that CyvaRex.Capture calls, with the same names. Windows only.
using System.Collections;
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>MFT_REGISTER_TYPE_INFO.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct RegisterTypeInfo
{
    public Guid GuidMajorType;
    public Guid GuidSubtype;
}

/// <summary>The activation objects returned by MFTEnumEx; disposing it releases every one.</summary>
public sealed class IMFActivateCollection : IEnumerable<IMFActivate>, IDisposable
{
    private readonly IMFActivate[] _items;

    internal IMFActivateCollection(IMFActivate[] items) => _items = items;

    public IEnumerator<IMFActivate> GetEnumerator() => ((IEnumerable<IMFActivate>)_items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose()
    {
        foreach (var item in _items)
        {
            item.Dispose();
        }
    }
}

public static unsafe partial class MediaFactory
{
    /// <summary>MFTEnumEx: the transforms of a category matching the input and output types.</summary>
    public static IMFActivateCollection MFTEnumEx(Guid category, uint flags, RegisterTypeInfo inputType, RegisterTypeInfo outputType)
    {
        // Both type filters are always passed by pointer, so this stub cannot pass the NULL filter
        // that MFTEnumEx accepts to match any input or output type.
        nint array;
        uint count;
        ((Result)MFTEnumExNative(category, flags, &inputType, &outputType, &array, &count)).CheckError();
        try
        {
            var items = new IMFActivate[count];
            for (int i = 0; i < items.Length; i++)
            {
                items[i] = new IMFActivate(((nint*)array)[i]);
            }
            return new IMFActivateCollection(items);
        }
        finally
        {
            Marshal.FreeCoTaskMem(array);
        }
    }

    public static IMFMediaType MFCreateMediaType()
    {
        nint pointer;
        ((Result)MFCreateMediaTypeNative(&pointer)).CheckError();
        return new IMFMediaType(pointer);
    }

    public static IMFSample MFCreateSample()
    {
        nint pointer;
        ((Result)MFCreateSampleNative(&pointer)).CheckError();
        return new IMFSample(pointer);
    }

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength)
    {
        nint pointer;
        ((Result)MFCreateMemoryBufferNative((uint)maxLength, &pointer)).CheckError();
        return new IMFMediaBuffer(pointer);
    }

    [LibraryImport("mfplat.dll", EntryPoint = "MFTEnumEx")]
    private static partial int MFTEnumExNative(Guid category, uint flags, RegisterTypeInfo* inputType, RegisterTypeInfo* outputType, nint* activates, uint* count);

    [LibraryImport("mfplat.dll", EntryPoint = "MFCreateMediaType")]
    private static partial int MFCreateMediaTypeNative(nint* mediaType);

    [LibraryImport("mfplat.dll", EntryPoint = "MFCreateSample")]
    private static partial int MFCreateSampleNative(nint* sample);

    [LibraryImport("mfplat.dll", EntryPoint = "MFCreateMemoryBuffer")]
    private static partial int MFCreateMemoryBufferNative(uint maxLength, nint* buffer);
}

/// <summary>Reads a COM method pointer from the object's vtable.</summary>
internal static unsafe class Vtbl
{
    public static void* Slot(CppObject target, int index) => (*(void***)target.NativePointer)[index];
}
