/*
 * Checks FramedPipe on a MemoryStream. The first test writes two helper messages, rewinds the
 * stream, reads them back in the same order, and expects null once the stream is used up. The
 * second test checks the refusals: a payload too large to send, a declared length over the limit,
 * a body cut short, and helper payloads too short to decode.
 */
using CyvaRex.Capture.Encode;
using CyvaRex.Sharing.Agent;

namespace CyvaRex.Tests.Sharing;

public class PipeProtocolTests
{
    [Fact]
    public async Task Framed_pipe_reads_back_helper_messages_in_order_and_ends_cleanly()
    {
        var stream = new MemoryStream();
        // 64 is the pipe's size limit, and the refusal tests below depend on it.
        var pipe = new FramedPipe(stream, 64);
        var frame = new EncodedFrame(123, 640, 480, true, [1, 2, 3]);
        await pipe.SendAsync((byte)HelperMessageType.Frame, HelperMessages.EncodeFrame(frame));
        await pipe.SendAsync((byte)HelperMessageType.Configure, HelperMessages.EncodeConfigure(3, true));
        // Writing and reading share one stream, so it must be rewound. Without this, the first
        // ReceiveAsync would already be at the end and return null.
        stream.Position = 0;

        var first = (await pipe.ReceiveAsync())!.Value;
        var back = HelperMessages.DecodeFrame(first.Payload);
        Assert.Equal(HelperMessageType.Frame, (HelperMessageType)first.Type);
        // Record equality compares the Data array by reference, so Data is swapped in before
        // comparing the other fields. The next line then compares the bytes by content.
        Assert.Equal(frame with { Data = back.Data }, back);
        Assert.Equal(frame.Data, back.Data);
        Assert.Equal((3, true), HelperMessages.DecodeConfigure((await pipe.ReceiveAsync())!.Value.Payload));
        // When the stream ends at a message boundary, the result is null rather than an exception.
        Assert.Null(await pipe.ReceiveAsync());
    }

    [Fact]
    public async Task Short_truncated_or_oversized_messages_are_refused()
    {
        // A 64-byte payload is already refused when the limit is 64.
        await Assert.ThrowsAsync<InvalidDataException>(() => new FramedPipe(new MemoryStream(), 64).SendAsync(1, new byte[64]));
        // The first four bytes declare a length of 65, which is over the limit, so the read fails
        // before it looks at the body.
        await Assert.ThrowsAsync<InvalidDataException>(() => new FramedPipe(new MemoryStream([65, 0, 0, 0, 1]), 64).ReceiveAsync());
        // The declared length is 5, but only two bytes follow, so the read ends with
        // EndOfStreamException rather than InvalidDataException.
        await Assert.ThrowsAsync<EndOfStreamException>(() => new FramedPipe(new MemoryStream([5, 0, 0, 0, 1, 9]), 64).ReceiveAsync());
        Assert.Throws<InvalidDataException>(() => HelperMessages.DecodeStart(new byte[7]));
        Assert.Throws<InvalidDataException>(() => HelperMessages.DecodeFrame(new byte[16]));
    }
}
