/*
 * Converts Vec2 to and from a JSON object with x and y members instead of an array.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GalbeLix.Core.Geometry;

namespace GalbeLix.IO;

/// <summary>
/// Writes Vec2 as {"x": .., "y": ..} for unambiguous cross-stack JSON (not array).
/// </summary>
public sealed class Vec2JsonConverter : JsonConverter<Vec2>
{
    public override Vec2 Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartObject) throw new JsonException();
        double x = 0, y = 0;
        // Each pass reads a property name and then steps to its value; both cases of x and y are
        // accepted, and a missing member keeps 0, so {"y":3} reads as (0, 3).
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            var prop = reader.GetString();
            reader.Read();
            if (prop is "x" or "X") x = reader.GetDouble();
            else if (prop is "y" or "Y") y = reader.GetDouble();
        }
        return new Vec2(x, y);
    }

    public override void Write(Utf8JsonWriter writer, Vec2 value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteNumber("x", value.X);
        writer.WriteNumber("y", value.Y);
        writer.WriteEndObject();
    }
}
