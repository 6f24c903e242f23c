/*
 * Decodes H.264 Annex B access units into tightly packed NV12 frames with a synchronous Media
 * Foundation video decoder transform. The constructor takes the first decoder the enumeration
 * yields, sets an H.264 input type, chooses an NV12 output type and starts streaming. Choosing the
 * output fills the width, height and stride fields that Drain later uses to unpack each frame.
 * Decode wraps every input in a system-memory sample, submits it, then drains output until the
 * transform asks for more input, so one call can return zero, one or several frames. A stream
 * change during the drain re-runs the output selection and refreshes those fields.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.MediaFoundation;

namespace CyvaRex.Capture.Encoding;

/// <summary>
/// Decodificador H.264 → NV12 via Media Foundation (MFT).
/// As amostras de entrada e saída ficam em memória de sistema; a saída é
/// copiada para um buffer NV12 compacto (plano Y seguido do plano UV).
/// </summary>
public sealed class MediaFoundationH264Decoder : IDisposable
{
    // MF_E_TRANSFORM_NEED_MORE_INPUT
    private const int NeedMoreInput = -1072861838;
    // MF_E_TRANSFORM_STREAM_CHANGE
    private const int StreamChange = -1072861855;

    // MFT_ENUM_FLAG_SYNCMFT | MFT_ENUM_FLAG_SORTANDFILTER
    private const uint EnumFlags = 0x41u;

    private static readonly Guid MftCategoryVideoDecoder = new Guid("d6c02d4b-6833-45b4-971a-05a4b04bab91");
    private static readonly Guid MediaTypeVideo = new Guid("73646976-0000-0010-8000-00aa00389b71");
    private static readonly Guid FormatH264 = new Guid("34363248-0000-0010-8000-00aa00389b71");
    private static readonly Guid FormatNv12 = new Guid("3231564e-0000-0010-8000-00aa00389b71");
    private static readonly Guid MtMajorType = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    private static readonly Guid MtSubtype = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static readonly Guid MtFrameSize = new Guid("1652c33d-d6b2-4012-b834-72030849a37d");
    private static readonly Guid MtDefaultStride = new Guid("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    private static readonly Guid MfLowLatency = new Guid("9c27891a-ed7a-40e1-88e8-b22727a024ee");

    private readonly IMFTransform _decoder;
    /// <summary>
    /// Width, height and stride are zero until SelectNv12Output finds an NV12 type, and they change
    /// whenever it runs again.
    /// </summary>
    private int _width;
    private int _height;
    private int _stride;
    private bool _disposed;

    public MediaFoundationH264Decoder()
    {
        // Media Foundation has to be running before the enumeration and activation calls below.
        MediaFoundationRuntime.EnsureStarted();

        // decodificadores síncronos H.264 → NV12, ordenados; em edições N do Windows
        // pode não existir nenhum
        using IMFActivateCollection activates = MediaFactory.MFTEnumEx(
            MftCategoryVideoDecoder,
            EnumFlags,
            new RegisterTypeInfo { GuidMajorType = MediaTypeVideo, GuidSubtype = FormatH264 },
            new RegisterTypeInfo { GuidMajorType = MediaTypeVideo, GuidSubtype = FormatNv12 });
        IMFTransform? picked = null;
        // Every activate in the collection is disposed, but `??=` calls ActivateObject only while
        // nothing has been picked, so only the first entry is ever activated.
        foreach (IMFActivate activate in activates)
        {
            using (activate)
            {
                picked ??= activate.ActivateObject<IMFTransform>();
            }
        }
        // An empty enumeration leaves picked null, so construction fails here rather than on the
        // first Decode.
        _decoder = picked
            ?? throw new NotSupportedException("Nenhum decodificador H.264 disponível (edição N do Windows sem Media Feature Pack?).");

        try
        {
            try
            {
                _decoder.Attributes.Set(MfLowLatency, 1u);   // modo de baixa latência
            }
            catch (SharpGen.Runtime.SharpGenException)
            {
                // atributo opcional
            }

            // The input type carries only the major type and subtype, and the frame size is left
            // unset. The output type is chosen afterwards, on a transform whose input type is
            // already set.
            using (IMFMediaType inputType = MediaFactory.MFCreateMediaType())
            {
                inputType.Set(MtMajorType, MediaTypeVideo);
                inputType.Set(MtSubtype, FormatH264);
                _decoder.SetInputType(0, inputType, 0);
            }

            SelectNv12Output();

            // decoder em fluxo contínuo: começar já e avisar o início do fluxo
            _decoder.ProcessMessage(TMessageType.MessageNotifyBeginStreaming, UIntPtr.Zero);
            _decoder.ProcessMessage(TMessageType.MessageNotifyStartOfStream, UIntPtr.Zero);
        }
        catch
        {
            // On any setup failure the transform is released before rethrowing, since no instance
            // reaches a caller who could dispose it.
            _decoder.Dispose();
            throw;
        }
    }

    /// <summary>Frame H.264 Annex B → zero ou mais frames NV12.</summary>
    public unsafe IReadOnlyList<DecodedFrame> Decode(ReadOnlySpan<byte> annexB, long sampleTime)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var result = new List<DecodedFrame>();

        using (IMFSample sample = MediaFactory.MFCreateSample())
        {
            using (IMFMediaBuffer buffer = MediaFactory.MFCreateMemoryBuffer(annexB.Length))
            {
                // The copy happens while the buffer is locked, and Unlock sits in finally so the
                // buffer is released even if the copy throws.
                buffer.Lock(out nint data, out _, out _);
                try
                {
                    annexB.CopyTo(new Span<byte>((void*)data, annexB.Length));
                }
                finally
                {
                    buffer.Unlock();
                }

                // Without this the buffer would report no valid bytes, and the decoder would see
                // an empty sample.
                buffer.CurrentLength = annexB.Length;
                sample.AddBuffer(buffer);
            }

            sample.SampleTime = sampleTime;
            // The sample time travels through the decoder and comes back on the output samples
            // that Drain reads.
            _decoder.ProcessInput(0, sample, 0);
        }

        // Draining after every input hands frames out as soon as the decoder has them. An input
        // that only fills the decoder's pipeline returns an empty list.
        Drain(result);
        return result;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _decoder.Dispose();
    }

    private void SelectNv12Output()
    {
        // Output types are walked by index, and any type whose subtype is not NV12 is skipped
        // until the first NV12 one is applied.
        for (int i = 0; ; i++)
        {
            using IMFMediaType candidate = _decoder.GetOutputAvailableType(0, i);
            if (candidate.GetGUID(MtSubtype) != FormatNv12)
            {
                continue;
            }

            _decoder.SetOutputType(0, candidate, 0);

            // The frame size packs width in the upper 32 bits and height in the lower 32 bits. For
            // example, 1920x1080 is stored as (1920 << 32) | 1080.
            ulong frameSize = candidate.GetUInt64(MtFrameSize);
            _width = (int)(frameSize >> 32);
            _height = (int)(frameSize & 0xFFFFFFFFu);
            // When the type carries no default stride, rows are taken to be exactly width bytes
            // apart.
            _stride = candidate.GetUInt32(MtDefaultStride, out uint s).Success ? (int)s : _width;

            return;
        }
    }

    private void Drain(List<DecodedFrame> result)
    {
        while (true)
        {
            // Stream info is read again on every pass, because a stream change can alter the
            // output size the decoder asks for.
            OutputStreamInfo info = _decoder.GetOutputStreamInfo(0);

            // modo cliente: o MFT não fornece o sample nem a memória, temos nós
            using (IMFSample sample = MediaFactory.MFCreateSample())
            {
                // The buffer is the larger of the decoder's request and one NV12 frame at the
                // current stride and height, each clamped to at least 16. At stride 1920 and
                // height 1080 that is 1920*1080*3/2 = 3,110,400 bytes. Before any size is known it
                // drops to 16*16*3/2 = 384 bytes unless info.Size is larger.
                using (IMFMediaBuffer backing = MediaFactory.MFCreateMemoryBuffer(
                           Math.Max(info.Size, Math.Max(_stride, 16) * Math.Max(_height, 16) * 3 / 2)))
                {
                    sample.AddBuffer(backing);
                }

                var buffer = new OutputDataBuffer { StreamID = 0, Sample = sample };
                Result callResult;
                try
                {
                    callResult = _decoder.ProcessOutput(ProcessOutputFlags.None, 1, ref buffer, out _);
                }
                finally
                {
                    // Runs even when ProcessOutput throws. It releases any separate wrapper and
                    // the event collection the transform returned, while the local sample stays
                    // usable for the copy below.
                    MediaFoundationH264Encoder.ReleaseOutputWrappers(ref buffer, sample);
                }

                // Need-more-input is the normal way out of the loop.
                if (callResult.Code == NeedMoreInput)
                {
                    break;
                }

                // After a stream change the output is re-selected, and the loop retries with
                // stream info and a buffer sized for the new stride and height.
                if (callResult.Code == StreamChange)
                {
                    SelectNv12Output();
                    continue;
                }

                callResult.CheckError();

                // With no frame size known there is no layout to unpack, so this output is
                // dropped.
                if (_width <= 0 || _height <= 0)
                {
                    continue;
                }

                using IMFMediaBuffer contiguous = sample.ConvertToContiguousBuffer();
                // The reported valid length is what locates the UV plane below.
                contiguous.Lock(out nint data, out _, out int currentLength);
                try
                {
                    // repovoa o layout planar tight do BufferSize
                    byte[] nv12 = new byte[Nv12Converter.BufferSize(_width, _height)];
                    // The UV plane starts after the padded luma rows, which can exceed the visible
                    // height. For example, stride 1920 with 1088 coded rows gives 3,133,440 bytes;
                    // times 2/3 is 2,088,960, and divided by 1920 is 1088, so chroma starts at row
                    // 1088 rather than 1080. Max keeps the start at no less than the visible
                    // height.
                    int uvOffset = Math.Max(_height, currentLength * 2 / 3 / _stride);
                    for (int row = 0; row < _height; row++)
                    {
                        // Each luma row copies only width bytes from a stride-spaced source row,
                        // dropping any row padding.
                        Marshal.Copy(data + row * _stride, nv12, row * _width, _width);
                    }

                    // Chroma has half as many rows as luma, each width bytes of interleaved U and
                    // V. They are written directly after the width*height luma bytes.
                    for (int row = 0; row < _height / 2; row++)
                    {
                        Marshal.Copy(data + uvOffset * _stride + row * _stride, nv12, _width * _height + row * _width, _width);
                    }

                    // The frame takes the timestamp the decoder set on its output sample.
                    result.Add(new DecodedFrame(_width, _height, sample.SampleTime, nv12));
                }
                finally
                {
                    contiguous.Unlock();
                }
            }
        }
    }
}
