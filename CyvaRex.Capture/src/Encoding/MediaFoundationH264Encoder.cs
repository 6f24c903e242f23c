/*
 * Encodes NV12 frames to H.264 through a Media Foundation transform picked by H264EncoderCatalog,
 * handling both synchronous transforms and asynchronous hardware ones. Construction unlocks an
 * asynchronous transform, applies low-latency and ICodecAPI settings, writes the output type and
 * then the input type, and starts streaming; the outcome of each optional setting goes into
 * ConfigurationNotes. Encode copies a frame into a sample and submits it. A synchronous transform
 * is drained immediately, while an asynchronous one is fed only against NeedInput events and
 * yields output on HaveOutput events, with CollectPending gathering what arrives later. Submission
 * timestamps keyed by sample time let every output report its encode latency.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Vortice.MediaFoundation;

namespace CyvaRex.Capture.Encoding;

/// <summary>
/// By default the encoder runs at 30 fps and 4000 kbps with a keyframe every 300 frames. Width and
/// height are validated only in Create.
/// </summary>
public sealed record H264EncoderSettings(int Width, int Height, int FrameRate = 30, int BitrateKbps = 4000, int KeyFrameIntervalFrames = 300);

/// <summary>
/// EncodeMs is NaN when no submission time was recorded under the output's sample time.
/// </summary>
public sealed record EncodedFrame(byte[] Data, long SampleTime, bool IsKeyFrame, double EncodeMs);

/// <summary>
/// Codificador H.264 sobre um transform do Media Foundation (síncrono ou assíncrono de hardware),
/// com entrada NV12.
/// </summary>
public sealed partial class MediaFoundationH264Encoder : IDisposable
{
    private const int MfETransformNeedMoreInput = unchecked((int)0xC00D6D72);
    private const int MfETransformStreamChange = unchecked((int)0xC00D6D61);
    /// <summary>
    /// Either of these output-stream flags makes the transform supply its own output samples, so
    /// the caller passes none.
    /// </summary>
    private const int MftOutputStreamProvidesSamples = 0x100;
    private const int MftOutputStreamCanProvideSamples = 0x200;
    private const int ProfileBaseline = 66;
    private const uint InterlaceProgressive = 2;
    private const uint MatrixBt709 = 1;

    private readonly IMFTransform _transform;
    private readonly IMFMediaEventGenerator? _events;
    private readonly bool _providesSamples;
    private readonly int _outputBufferSize;
    private readonly int _inputSize;
    private readonly long _frameDuration;
    /// <summary>
    /// Maps sample time to submission timestamp, and an entry is removed when that sample's output
    /// arrives. CollectPending treats a non-empty map as outputs still outstanding. A repeated
    /// sample time overwrites the earlier entry.
    /// </summary>
    private readonly Dictionary<long, long> _submittedAt = new();
    private readonly List<string> _notes = new();
    /// <summary>
    /// Counts NeedInput events received but not yet spent on a ProcessInput. Only the asynchronous
    /// path uses it.
    /// </summary>
    private int _pendingNeedInput;
    private bool _disposed;

    private MediaFoundationH264Encoder(H264EncoderInfo info, H264EncoderSettings settings)
    {
        Info = info;
        Settings = settings;
        // This size sets both the minimum span Encode accepts and the number of bytes copied into
        // each input sample.
        _inputSize = Nv12Converter.BufferSize(settings.Width, settings.Height);
        // The duration is in 100-nanosecond units, so 30 fps gives 10,000,000 / 30 = 333,333. A
        // frame rate of zero throws DivideByZeroException here.
        _frameDuration = 10_000_000L / settings.FrameRate;
        _transform = H264EncoderCatalog.Activate(info);
        try
        {
            if (info.IsAsync)
            {
                // An asynchronous transform has to be unlocked before use, and CheckError makes a
                // refusal fail construction. Its event generator is what delivers NeedInput and
                // HaveOutput.
                _transform.Attributes.Set(H264EncoderCatalog.TransformAsyncUnlock, 1u).CheckError();
                _events = _transform.QueryInterface<IMFMediaEventGenerator>();
            }

            // Rejection is only recorded in the notes, and setup continues.
            TrySetAttribute(LowLatency, 1, "MF_LOW_LATENCY");
            ConfigureCodecApi(settings);

            // MF: escrever o media type de SAÍDA primeiro, depois o de entrada.
            using (var outputType = MediaFactory.MFCreateMediaType())
            {
                outputType.Set(MtMajorType, H264EncoderCatalog.MediaTypeVideo).CheckError();
                outputType.Set(MtSubtype, H264EncoderCatalog.VideoFormatH264).CheckError();
                // Kbps is turned into bits per second, so 4000 becomes 4,000,000.
                outputType.Set(MtAvgBitrate, (uint)(settings.BitrateKbps * 1000)).CheckError();
                outputType.Set(MtFrameSize, Pack(settings.Width, settings.Height)).CheckError();
                outputType.Set(MtFrameRate, Pack(settings.FrameRate, 1)).CheckError();
                outputType.Set(MtInterlaceMode, InterlaceProgressive).CheckError();
                outputType.Set(MtPixelAspectRatio, Pack(1, 1)).CheckError();
                outputType.Set(MtMpeg2Profile, (uint)ProfileBaseline).CheckError();
                outputType.Set(MtYuvMatrix, MatrixBt709).CheckError();
                outputType.Set(MtMaxKeyframeSpacing, (uint)settings.KeyFrameIntervalFrames).CheckError();
                _transform.SetOutputType(0, outputType, 0);
            }
            using (var inputType = MediaFactory.MFCreateMediaType())
            {
                inputType.Set(MtMajorType, H264EncoderCatalog.MediaTypeVideo).CheckError();
                inputType.Set(MtSubtype, H264EncoderCatalog.VideoFormatNv12).CheckError();
                inputType.Set(MtFrameSize, Pack(settings.Width, settings.Height)).CheckError();
                inputType.Set(MtFrameRate, Pack(settings.FrameRate, 1)).CheckError();
                inputType.Set(MtInterlaceMode, InterlaceProgressive).CheckError();
                inputType.Set(MtPixelAspectRatio, Pack(1, 1)).CheckError();
                inputType.Set(MtYuvMatrix, MatrixBt709).CheckError();
                _transform.SetInputType(0, inputType, 0);
            }

            // Flags and size are read only after both types are set, because they depend on the
            // configured formats.
            var streamInfo = _transform.GetOutputStreamInfo(0);
            _providesSamples = (streamInfo.Flags & (MftOutputStreamProvidesSamples | MftOutputStreamCanProvideSamples)) != 0;
            // The uncompressed frame size serves as the floor for caller-supplied output buffers.
            _outputBufferSize = Math.Max(streamInfo.Size, _inputSize);

            _transform.ProcessMessage(TMessageType.MessageNotifyBeginStreaming, UIntPtr.Zero);
            _transform.ProcessMessage(TMessageType.MessageNotifyStartOfStream, UIntPtr.Zero);
        }
        catch
        {
            // Anything acquired before the failure is released, since the half-built instance
            // never reaches a caller.
            _events?.Dispose();
            _transform.Dispose();
            throw;
        }
    }

    public H264EncoderInfo Info { get; }
    public H264EncoderSettings Settings { get; }
    public IReadOnlyList<string> ConfigurationNotes => _notes;

    public static MediaFoundationH264Encoder Create(H264EncoderInfo info, H264EncoderSettings settings)
    {
        ArgumentNullException.ThrowIfNull(info);
        ArgumentNullException.ThrowIfNull(settings);
        // For example, 1920x1080 passes, while 1366x767 is rejected because 767 is odd.
        if (settings.Width <= 0 || settings.Height <= 0 || (settings.Width & 1) != 0 || (settings.Height & 1) != 0)
        {
            throw new ArgumentException("Dimensões devem ser positivas e pares.", nameof(settings));
        }
        return new MediaFoundationH264Encoder(info, settings);
    }

    /// <summary>Recebe um quadro NV12 e devolve os access units já produzidos (pode ser vazio).</summary>
    public IReadOnlyList<EncodedFrame> Encode(ReadOnlySpan<byte> nv12, long sampleTime)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Longer spans are accepted; only the first _inputSize bytes are used.
        if (nv12.Length < _inputSize)
        {
            throw new ArgumentException("Quadro NV12 menor que o esperado.", nameof(nv12));
        }
        var outputs = new List<EncodedFrame>();
        using var inputSample = CreateInputSample(nv12, sampleTime);

        if (_events is null)
        {
            // The timestamp is taken just before submission, so the reported encode time includes
            // ProcessInput itself.
            _submittedAt[sampleTime] = Stopwatch.GetTimestamp();
            _transform.ProcessInput(0, inputSample, 0);
            DrainSyncOutputs(outputs);
            return outputs;
        }

        // Transform de hardware assíncrono: espera NeedInput antes de cada ProcessInput.
        while (_pendingNeedInput == 0)
        {
            // Each blocking call handles one event. HaveOutput events that arrive while waiting
            // add frames to outputs too, so the list can be non-empty before this frame is
            // submitted.
            HandleAsyncEvent(blocking: true, outputs);
        }
        _pendingNeedInput--;
        _submittedAt[sampleTime] = Stopwatch.GetTimestamp();
        _transform.ProcessInput(0, inputSample, 0);

        // Drena eventos imediatos; o restante chega via CollectPending no próximo ciclo.
        while (HandleAsyncEvent(blocking: false, outputs))
        {
        }
        // NeedInput events seen during the non-blocking drain raise the credit count, so the next
        // Encode can submit without blocking.
        return outputs;
    }

    /// <summary>Coleta saídas assíncronas pendentes por até <paramref name="timeout"/> (drain/flush).</summary>
    public IReadOnlyList<EncodedFrame> CollectPending(TimeSpan timeout)
    {
        var outputs = new List<EncodedFrame>();
        // A synchronous transform is always drained inside Encode, and with no submissions
        // outstanding there is nothing left to wait for.
        if (_events is null || _submittedAt.Count == 0)
        {
            return outputs;
        }
        // The timeout is converted to Stopwatch ticks. For example, 100 ms at a frequency of
        // 10,000,000 gives a deadline 1,000,000 ticks ahead.
        long deadline = Stopwatch.GetTimestamp() + (long)(timeout.TotalSeconds * Stopwatch.Frequency);
        // Ends once every submitted sample time has been matched by an output or the deadline
        // passes. An entry whose output never arrives keeps the loop running until the timeout.
        while (_submittedAt.Count > 0 && Stopwatch.GetTimestamp() < deadline)
        {
            if (!HandleAsyncEvent(blocking: false, outputs))
            {
                // A short spin replaces a blocking GetEvent, so the deadline is checked again even
                // when no event comes.
                Thread.SpinWait(200);
            }
        }
        return outputs;
    }

    /// <summary>
    /// Trata um evento do transform assíncrono: NeedInput libera uma entrada, HaveOutput traz uma
    /// saída. Devolve false quando, sem bloquear, a fila de eventos estava vazia.
    /// </summary>
    private bool HandleAsyncEvent(bool blocking, List<EncodedFrame> outputs)
    {
        // A flag of 0 makes GetEvent wait. With no-wait, an empty queue returns the no-events
        // code, which is treated as an empty queue rather than an error.
        var result = _events!.GetEvent(blocking ? 0 : MfEventFlagNoWait, out var mediaEvent);
        if (result.Code == MfENoEventsAvailable)
        {
            return false;
        }
        result.CheckError();
        using (mediaEvent)
        {
            // A failure event (such as a hardware encoder losing its device) carries the error in
            // its status.
            mediaEvent!.Status.CheckError();
            // Event types other than these two are consumed and ignored, but still count as
            // handled, so drain loops go on.
            switch (mediaEvent.EventType)
            {
                case METransformNeedInput:
                    _pendingNeedInput++;
                    break;
                case METransformHaveOutput:
                    // A null result after HaveOutput, such as after a stream change, adds nothing.
                    var frame = TryProcessOutput(out _);
                    if (frame is not null) outputs.Add(frame);
                    break;
            }
        }
        return true;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        try
        {
            // End of stream is sent and then flush, and any failure is ignored so disposal always
            // reaches the releases below.
            _transform.ProcessMessage(TMessageType.MessageNotifyEndOfStream, UIntPtr.Zero);
            _transform.ProcessMessage(TMessageType.MessageCommandFlush, UIntPtr.Zero);
        }
        catch (SharpGen.Runtime.SharpGenException)
        {
        }

        if (_events is not null)
        {
            // An asynchronous transform is shut down before its event generator and itself are
            // released. If it does not expose IMFShutdown, this step is skipped.
            using var shutdown = _transform.QueryInterfaceOrNull<IMFShutdown>();
            shutdown?.Shutdown();
            _events.Dispose();
        }
        _transform.Dispose();
    }

    /// <summary>
    /// For example, Pack(1920, 1080) gives (1920 &lt;&lt; 32) | 1080. The uint casts stop a
    /// negative low value from sign-extending into the high half.
    /// </summary>
    private static ulong Pack(int high, int low) => ((ulong)(uint)high << 32) | (uint)low;

    private unsafe IMFSample CreateInputSample(ReadOnlySpan<byte> nv12, long sampleTime)
    {
        using var buffer = MediaFactory.MFCreateMemoryBuffer(_inputSize);
        buffer.Lock(out nint data, out _, out _);
        try
        {
            nv12.Slice(0, _inputSize).CopyTo(new Span<byte>((void*)data, _inputSize));
        }
        finally
        {
            buffer.Unlock();
        }
        // Marks the copied bytes as valid data for the encoder.
        buffer.CurrentLength = _inputSize;

        var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        sample.SampleTime = sampleTime;
        sample.SampleDuration = _frameDuration;
        return sample;
    }

    /// <summary>Modo sync: drena as saídas até o codificador pedir mais entrada ou não ter mais nada.</summary>
    private void DrainSyncOutputs(List<EncodedFrame> outputs)
    {
        while (true)
        {
            // The loop stops on need-more-input or on a null frame, which also covers a stream
            // change, so a call returns only what is ready now.
            var frame = TryProcessOutput(out bool needMoreInput);
            if (frame is not null) outputs.Add(frame);
            if (needMoreInput || frame is null)
            {
                return;
            }
        }
    }

    /// <summary>Tenta obter uma saída do codificador; null se não houve (ou se ele pediu mais entrada).</summary>
    private EncodedFrame? TryProcessOutput(out bool needMoreInput)
    {
        needMoreInput = false;
        IMFSample? callerSample = null;
        // When the transform does not supply samples, the caller's sample gets one buffer of
        // _outputBufferSize bytes.
        if (!_providesSamples)
        {
            callerSample = MediaFactory.MFCreateSample();
            using var buffer = MediaFactory.MFCreateMemoryBuffer(_outputBufferSize);
            callerSample.AddBuffer(buffer);
        }

        var data = new OutputDataBuffer { StreamID = 0, Sample = callerSample };
        try
        {
            var result = _transform.ProcessOutput(ProcessOutputFlags.None, 1, ref data, out _);
            if (result.Code == MfETransformNeedMoreInput)
            {
                needMoreInput = true;
                return null;
            }
            if (result.Code == MfETransformStreamChange)
            {
                // After a stream change, the first available output type is accepted and noted,
                // and this call returns no frame.
                using var availableType = _transform.GetOutputAvailableType(0, 0);
                _transform.SetOutputType(0, availableType, 0);
                _notes.Add("Codificador renegociou o tipo de saída (MF_E_TRANSFORM_STREAM_CHANGE).");
                return null;
            }
            result.CheckError();

            var sample = data.Sample;
            if (sample is null)
            {
                return null;
            }
            using var contiguous = sample.ConvertToContiguousBuffer();
            // The whole valid length is copied into a managed array, so the native buffer can be
            // unlocked and released.
            contiguous.Lock(out nint pointer, out _, out int length);
            byte[] bytes;
            try
            {
                bytes = new byte[length];
                Marshal.Copy(pointer, bytes, 0, length);
            }
            finally
            {
                contiguous.Unlock();
            }

            long sampleTime = sample.SampleTime;
            // A missing clean-point attribute counts as not a keyframe.
            bool keyFrame = sample.GetUInt32(SampleCleanPoint, out uint cleanPoint).Success && cleanPoint != 0;
            // Remove both reads and clears the submission time. If no entry matches the output's
            // sample time, EncodeMs is NaN.
            double encodeMs = _submittedAt.Remove(sampleTime, out long submittedAt)
                ? Diagnostics.Qpc.ToMilliseconds(Stopwatch.GetTimestamp() - submittedAt)
                : double.NaN;
            return new EncodedFrame(bytes, sampleTime, keyFrame, encodeMs);
        }
        finally
        {
            // Wrappers are released first, then the caller's own sample, whether the output
            // succeeded, was empty or threw.
            ReleaseOutputWrappers(ref data, callerSample);
            callerSample?.Dispose();
        }
    }

    /// <summary>
    /// Libera o wrapper do sample devolvido pelo transform, quando não é o do chamador,
    /// e a coleção de eventos da saída.
    /// </summary>
    internal static void ReleaseOutputWrappers(ref OutputDataBuffer data, IMFSample? callerSample)
    {
        var returned = data.Sample;
        // If the returned object is the caller's own, nothing happens here. A separate wrapper
        // over a different native sample is disposed, while one sharing the caller's native
        // pointer is detached instead.
        if (returned != null && returned != callerSample)
        {
            if (callerSample != null && returned.NativePointer == callerSample.NativePointer)
            {
                returned.NativePointer = 0; // mesmo objeto: o chamador já o libera
            }
            else
            {
                returned.Dispose();
            }
        }
        // Runs in every case, so the event collection the transform attached is released.
        data.Events?.Dispose();
    }

    private void TrySetAttribute(Guid key, uint value, string name)
    {
        try
        {
            var attributes = _transform.Attributes;
            // A successful Set records "name = value"; a failed result records the refusal text
            // instead.
            _notes.Add(attributes.Set(key, value).Success ? $"{name} = {value}" : $"{name} recusado");
        }
        catch (SharpGen.Runtime.SharpGenException)
        {
            _notes.Add($"{name}: o codificador não expõe atributos");
        }
    }

    /// <summary>
    /// Configura o codificador via ICodecAPI (latência, controle de taxa, GOP, B-frames).
    /// Layout de VARIANT x64 (24 bytes): VT_UI4 em data1, VT_BOOL em data1[0:2].
    /// </summary>
    private void ConfigureCodecApi(H264EncoderSettings settings)
    {
        var codecApiGuid = IidCodecApi;
        // QueryInterface adds a reference to the raw interface pointer, which the finally block
        // releases. On failure, only the media type attributes configure the encoder.
        int hr = Marshal.QueryInterface(_transform.NativePointer, in codecApiGuid, out nint api);
        if (hr != 0 || api == 0)
        {
            _notes.Add("ICodecAPI indisponível; usados só os atributos do tipo de mídia.");
            return;
        }
        try
        {
            // Latência mínima e controle de taxa CBR.
            SetCodecValue(api, LowLatency, Variant.FromBool(true), "CODECAPI_AVLowLatencyMode");
            // Each SetCodecValue only records its outcome, so a refused setting does not stop the
            // ones after it.
            SetCodecValue(api, CodecApiRateControlMode, Variant.FromUInt32(0), "CODECAPI_AVEncCommonRateControlMode=CBR");
            SetCodecValue(api, CodecApiMeanBitRate, Variant.FromUInt32((uint)(settings.BitrateKbps * 1000)), "CODECAPI_AVEncCommonMeanBitRate");
            SetCodecValue(api, CodecApiGopSize, Variant.FromUInt32((uint)settings.KeyFrameIntervalFrames), "CODECAPI_AVEncMPVGOPSize");
            SetCodecValue(api, CodecApiBPictureCount, Variant.FromUInt32(0), "CODECAPI_AVEncMPVDefaultBPictureCount=0");
        }
        finally
        {
            Marshal.Release(api);
        }
    }

    /// <summary>ICodecAPI::SetValue (slot 9 da vtable); o resultado vai para as notas de configuração.</summary>
    private unsafe void SetCodecValue(nint api, Guid key, Variant value, string name)
    {
        // The first pointer-sized word of a COM object points at its vtable. Entry 9 is called as
        // a stdcall function taking the interface pointer, the key and the value.
        var setValue = (delegate* unmanaged[Stdcall]<nint, Guid*, Variant*, int>)(*(void***)api)[9];
        int hr = setValue(api, &key, &value);
        // Negative HRESULTs are shown in hex. For example, -2147024809 formats as 0x80070057.
        _notes.Add(hr >= 0 ? name : FormattableString.Invariant($"{name} recusado (0x{hr:X8})"));
    }

    // --- Eventos do transform assíncrono ---
    private const int MfEventFlagNoWait = 1;
    private const int MfENoEventsAvailable = unchecked((int)0xC00D3E80);
    private const int METransformNeedInput = 601;
    private const int METransformHaveOutput = 602;

    // --- Atributos de tipo de mídia (MF_MT_*) ---
    private static readonly Guid MtMajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    private static readonly Guid MtSubtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static readonly Guid MtAvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    private static readonly Guid MtFrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    private static readonly Guid MtFrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    private static readonly Guid MtInterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    private static readonly Guid MtPixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    private static readonly Guid MtMpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    private static readonly Guid MtYuvMatrix = new("3e23d450-2c75-4d25-a00e-b91670d12327");
    private static readonly Guid MtMaxKeyframeSpacing = new("c16eb52b-73a1-476f-8d62-839d6a020652");
    private static readonly Guid LowLatency = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    private static readonly Guid SampleCleanPoint = new("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");

    // --- ICodecAPI (CODECAPI_AV*) ---
    private static readonly Guid CodecApiRateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423");
    private static readonly Guid CodecApiMeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
    private static readonly Guid CodecApiGopSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    private static readonly Guid CodecApiBPictureCount = new("8d390aac-dc5c-4200-b57f-814d04babab2");
    private static readonly Guid IidCodecApi = new("901db4c7-31ce-41a2-85dc-8fa0bf41b8da");

    /// <summary>
    /// The 24-byte explicit layout puts the type tag at offset 0 and overlaps both value fields at
    /// offset 8.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private struct Variant
    {
        [FieldOffset(0)] public ushort Type;
        [FieldOffset(8)] public uint UInt32;
        [FieldOffset(8)] public short Bool;

        public static Variant FromUInt32(uint value) => new() { Type = 19, UInt32 = value };
        /// <summary>
        /// True is stored as -1, all bits set, and false as 0.
        /// </summary>
        public static Variant FromBool(bool value) => new() { Type = 11, Bool = value ? unchecked((short)-1) : (short)0 };
    }
}
