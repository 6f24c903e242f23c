using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyvaRex.Core.Protocol;

/// <summary>
/// Serialização JSON do protocolo. Enums viajam como texto via <c>JsonStringEnumConverter</c>.
/// Mensagens são pequenas: <c>MaxDepth</c> baixo mitiga aninhamento malicioso.
/// </summary>
public static class ProtocolJson
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads; the single shared instance
    /// keeps serialize and deserialize in agreement.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        MaxDepth = 8
    };

    /// <summary>
    /// Serializing as the base type lets the polymorphic discriminator on SignalingMessage be
    /// written.
    /// </summary>
    public static string Serialize(SignalingMessage message) =>
        JsonSerializer.Serialize(message, Options);

    /// <summary>Desserializa uma mensagem do discriminador polimórfico; entrada malformada não escapa.</summary>
    public static SignalingMessage? TryDeserialize(ReadOnlySpan<byte> utf8)
    {
        try
        {
            // Returns null for a JSON literal null, so callers get null both for malformed input
            // and for an explicit null.
            return JsonSerializer.Deserialize<SignalingMessage>(utf8, Options);
        }
        catch (JsonException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            // Thrown for things like an unknown or missing type discriminator; treated the same as
            // malformed JSON.
            return null;
        }
    }
}
