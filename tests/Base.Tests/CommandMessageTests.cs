/*
 * Round-trips command envelopes through the JSON encoder and parser, and checks how the parser
 * treats bad input. An envelope carries Command, Payload and Metadata. The payload and each
 * metadata value come back as JsonElement, which is why the correlation id is cast before it is
 * read.
 */
using System.Text.Json;
using CyvaTia.Commands.CommandMessages.Encoders;
using CyvaTia.Commands.CommandMessages.Parsers;

namespace Base.Tests;

public sealed class CommandMessageTests
{
    private readonly JsonCommandMessageEncoder _encoder = new();
    private readonly JsonCommandMessageParser _parser = new();

    [Fact]
    public void An_encoded_message_parses_back_with_payload_and_metadata()
    {
        var text = _encoder.Encode("GET_JOBS_REQUEST", new { PageNumber = 2, Search = "pump" },
            new Dictionary<string, object> { ["CorrelationId"] = "abc" });
        Assert.True(_parser.TryParse(text, out var message));
        Assert.Equal("GET_JOBS_REQUEST", message.Command);
        Assert.Equal(2, message.Payload.GetProperty("PageNumber").GetInt32());
        Assert.Equal("pump", message.Payload.GetProperty("Search").GetString());
        Assert.Equal("abc", ((JsonElement)message.Metadata["CorrelationId"]).GetString());

        // An enum command is written by its name. A null payload comes back as a JSON null, and
        // null metadata comes back as an empty dictionary.
        var empty = _parser.Parse(_encoder.Encode(DayOfWeek.Friday, null!, null!));
        Assert.Equal("Friday", empty.Command);
        Assert.Equal(JsonValueKind.Null, empty.Payload.ValueKind);
        Assert.Empty(empty.Metadata);
    }

    [Fact]
    public void Malformed_or_differently_cased_input_is_not_a_command()
    {
        Assert.False(_parser.TryParse("not json", out _));
        // The JSON literal null parses but yields no envelope, so TryParse returns false while
        // Parse throws InvalidOperationException. Truncated JSON throws JsonException instead.
        Assert.False(_parser.TryParse("null", out _));
        Assert.Throws<InvalidOperationException>(() => _parser.Parse("null"));
        Assert.ThrowsAny<JsonException>(() => _parser.Parse("{\"Command\":"));

        // Envelope names are case-sensitive: camelCase leaves the defaults.
        var camel = _parser.Parse("""{"command":"PING","payload":{"A":1}}""");
        Assert.Equal(string.Empty, camel.Command);
        Assert.Equal(JsonValueKind.Undefined, camel.Payload.ValueKind);
    }
}
