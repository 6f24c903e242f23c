/*
 * Lists the installed Media Foundation H.264 encoders that accept NV12 input, and creates the
 * transform for one of them. GetEncoders and Activate each run a fresh enumeration. Activate
 * therefore finds an encoder only if it is still listed when it is called. Each enumeration starts
 * the Media Foundation runtime first.
 */
using Vortice.MediaFoundation;

namespace CyvaRex.Capture.Encoding;

/// <summary>
/// Um codificador H.264 do Media Foundation. <see cref="Clsid"/> identifica o transform para
/// <see cref="H264EncoderCatalog.Activate"/>.
/// </summary>
public sealed record H264EncoderInfo(string Name, bool IsHardware, bool IsAsync, Guid Clsid);

/// <summary>Codificadores H.264 com entrada NV12 instalados no Windows, os de hardware primeiro.</summary>
public static class H264EncoderCatalog
{
    /// <summary>MFT_ENUM_FLAG_SYNCMFT | ASYNCMFT | HARDWARE | LOCALMFT | SORTANDFILTER.</summary>
    private const uint EnumFlags = 0x01 | 0x02 | 0x04 | 0x10 | 0x40;
    /// <summary>
    /// The transform flags attribute is tested against these bits to fill IsHardware and IsAsync.
    /// </summary>
    private const uint FlagAsync = 0x02;
    private const uint FlagHardware = 0x04;

    /// <summary>
    /// These are internal so the encoder can unlock asynchronous transforms and build matching
    /// media types.
    /// </summary>
    internal static readonly Guid TransformAsyncUnlock = new("e5666d6b-3422-4eb6-a421-da7db1f8e207");
    internal static readonly Guid MediaTypeVideo = new("73646976-0000-0010-8000-00aa00389b71");
    internal static readonly Guid VideoFormatH264 = new("34363248-0000-0010-8000-00aa00389b71");
    internal static readonly Guid VideoFormatNv12 = new("3231564e-0000-0010-8000-00aa00389b71");

    private static readonly Guid CategoryVideoEncoder = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
    private static readonly Guid FriendlyName = new("314ffbae-5b41-4c95-9c19-4e7d586face3");
    private static readonly Guid TransformFlags = new("9359bb7e-6275-46c4-a025-1c01e45f1a86");
    private static readonly Guid TransformClsid = new("6821c42b-65a4-4e82-99bc-9a88205ecd0c");

    public static IReadOnlyList<H264EncoderInfo> GetEncoders()
    {
        var encoders = new List<H264EncoderInfo>();
        using var activates = Enumerate();
        // Each activation object stands for one listed transform; its friendly name, flags and
        // CLSID are copied into an info record.
        foreach (var activate in activates)
        {
            activate.GetUInt32(TransformFlags, out uint flags);
            encoders.Add(new H264EncoderInfo(activate.GetString(FriendlyName),
                (flags & FlagHardware) != 0, (flags & FlagAsync) != 0, activate.GetGUID(TransformClsid)));
        }
        // OrderBy is stable, so each group keeps the merit order that the enumeration gave.
        return encoders.OrderBy(e => e.IsHardware ? 0 : 1).ToList();
    }

    /// <summary>Cria o transform do codificador; quem chama o libera.</summary>
    public static IMFTransform Activate(H264EncoderInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        using var activates = Enumerate();
        foreach (var activate in activates)
        {
            // Matching is by CLSID only; the name in info is used only in the error message.
            if (activate.GetGUID(TransformClsid) == info.Clsid)
            {
                return activate.ActivateObject<IMFTransform>();
            }
        }
        // Reached when no listed encoder has the CLSID, for example when info came from an earlier
        // GetEncoders call and that encoder is no longer listed.
        throw new NotSupportedException($"Codificador H.264 \"{info.Name}\" não está mais disponível.");
    }

    private static IMFActivateCollection Enumerate()
    {
        // Media Foundation must be running before MFTEnumEx is called.
        MediaFoundationRuntime.EnsureStarted();
        // The NV12 input and H.264 output type pair narrows the video encoder category to encoders
        // that convert between exactly these formats.
        return MediaFactory.MFTEnumEx(CategoryVideoEncoder, EnumFlags,
            new RegisterTypeInfo { GuidMajorType = MediaTypeVideo, GuidSubtype = VideoFormatNv12 },
            new RegisterTypeInfo { GuidMajorType = MediaTypeVideo, GuidSubtype = VideoFormatH264 });
    }
}
