/*
 * Shared JSON settings for signaling messages: web defaults, enums written as strings, and a
 * nesting depth capped at 8. TryDeserialize turns malformed or unsupported input into null rather
 * than an exception, so callers must check for null.
 */
namespace CyvaRex.Core.Protocol;

using System;
using System.Text.Json;
using System.Text.Json.Serialization;

public static class ProtocolJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        MaxDepth = 8
    };

    public static string Serialize(SignalingMessage message)
    {
        return JsonSerializer.Serialize(message, Options);
    }

    public static SignalingMessage? TryDeserialize(ReadOnlySpan<byte> utf8)
    {
        try
        {
            return JsonSerializer.Deserialize<SignalingMessage>(utf8, Options);
        }
        catch (JsonException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }
}
