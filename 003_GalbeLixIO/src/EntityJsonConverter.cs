/*
 * Reads and writes the polymorphic Entity hierarchy as JSON objects tagged with an entityType
 * discriminator. Read buffers the whole object, picks the concrete CAD or AEC class from the
 * discriminator, and deserializes the raw text again as that class with the same options.
 * ApplyLegacyPhase then patches PhaseName from an older phase field. Write serializes the runtime
 * class, so each subclass's own properties reach the output. TryGetPropertyIgnoreCase serves only
 * the phase step.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GalbeLix.Core.Entities;
using GalbeLix.Aec.Entities;

namespace GalbeLix.IO;

/// <summary>
/// Custom converter for polymorphic <see cref="Entity"/> types.
/// </summary>
public sealed class EntityJsonConverter : JsonConverter<Entity>
{
    /// <summary>
    /// The discriminator may come after other properties, and the forward-only reader cannot look
    /// ahead, so the whole object is buffered first.
    /// </summary>
    public override Entity? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ParseValue consumes the entire object and leaves the reader at its end, as the
        // serializer expects; the document is disposed when the method returns.
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;

        // Accept the discriminator in camelCase or PascalCase
        string? typeDiscriminator = null;
        // Only the exact spellings entityType and EntityType match here, unlike the phase lookup;
        // with neither present the discriminator stays null and the switch throws.
        if (root.TryGetProperty("entityType", out var etProp))
            typeDiscriminator = etProp.GetString();
        else if (root.TryGetProperty("EntityType", out var ETProp))
            typeDiscriminator = ETProp.GetString();

        // Each arm re-reads the raw text as the concrete class; JsonConverter<Entity> by default
        // claims only Entity itself, so these calls use the subclass contracts instead of
        // re-entering this converter. A new subclass needs its own arm, since any unlisted name
        // ends in a JsonException.
        Entity? entity = typeDiscriminator switch
        {
            "CadLine" => JsonSerializer.Deserialize<CadLine>(root.GetRawText(), options),
            "CadPolyline" => JsonSerializer.Deserialize<CadPolyline>(root.GetRawText(), options),
            "CadCircle" => JsonSerializer.Deserialize<CadCircle>(root.GetRawText(), options),
            // Conic/point CAD entities.
            "CadEllipse" => JsonSerializer.Deserialize<CadEllipse>(root.GetRawText(), options),
            "CadXline" => JsonSerializer.Deserialize<CadXline>(root.GetRawText(), options),
            "CadRay" => JsonSerializer.Deserialize<CadRay>(root.GetRawText(), options),
            "CadPoint" => JsonSerializer.Deserialize<CadPoint>(root.GetRawText(), options),
            // Spline, Multiline and the native Arc follow.
            "CadSpline" => JsonSerializer.Deserialize<CadSpline>(root.GetRawText(), options),
            "CadMline" => JsonSerializer.Deserialize<CadMline>(root.GetRawText(), options),
            "CadArc" => JsonSerializer.Deserialize<CadArc>(root.GetRawText(), options),
            // Text-family CAD entities.
            "CadText" => JsonSerializer.Deserialize<CadText>(root.GetRawText(), options),
            "CadAttributeDef" => JsonSerializer.Deserialize<CadAttributeDef>(root.GetRawText(), options),
            "CadField" => JsonSerializer.Deserialize<CadField>(root.GetRawText(), options),
            "CadTable" => JsonSerializer.Deserialize<CadTable>(root.GetRawText(), options),
            // Annotation CAD entities.
            "CadDimension" => JsonSerializer.Deserialize<CadDimension>(root.GetRawText(), options),
            "CadLeader" => JsonSerializer.Deserialize<CadLeader>(root.GetRawText(), options),
            "CadMLeader" => JsonSerializer.Deserialize<CadMLeader>(root.GetRawText(), options),
            "CadTolerance" => JsonSerializer.Deserialize<CadTolerance>(root.GetRawText(), options),
            "AecWall" => JsonSerializer.Deserialize<AecWall>(root.GetRawText(), options),
            "AecDoor" => JsonSerializer.Deserialize<AecDoor>(root.GetRawText(), options),
            "AecWindow" => JsonSerializer.Deserialize<AecWindow>(root.GetRawText(), options),
            "AecOpening" => JsonSerializer.Deserialize<AecOpening>(root.GetRawText(), options),
            "AecSpace" => JsonSerializer.Deserialize<AecSpace>(root.GetRawText(), options),
            "AecStair" => JsonSerializer.Deserialize<AecStair>(root.GetRawText(), options),
            "AecCurtainWall" => JsonSerializer.Deserialize<AecCurtainWall>(root.GetRawText(), options),
            "AecRailing" => JsonSerializer.Deserialize<AecRailing>(root.GetRawText(), options),
            "AecColumn" => JsonSerializer.Deserialize<AecColumn>(root.GetRawText(), options),
            "AecBeam" => JsonSerializer.Deserialize<AecBeam>(root.GetRawText(), options),
            "AecRoof" => JsonSerializer.Deserialize<AecRoof>(root.GetRawText(), options),
            "AecAxisGrid" => JsonSerializer.Deserialize<AecAxisGrid>(root.GetRawText(), options),
            "AecSlab" => JsonSerializer.Deserialize<AecSlab>(root.GetRawText(), options),
            "AecFoundation" => JsonSerializer.Deserialize<AecFoundation>(root.GetRawText(), options),
            "AecCeiling" => JsonSerializer.Deserialize<AecCeiling>(root.GetRawText(), options),
            "AecRamp" => JsonSerializer.Deserialize<AecRamp>(root.GetRawText(), options),
            "AecRebar" => JsonSerializer.Deserialize<AecRebar>(root.GetRawText(), options),
            "AecStirrup" => JsonSerializer.Deserialize<AecStirrup>(root.GetRawText(), options),
            "AecElectricalDevice" => JsonSerializer.Deserialize<AecElectricalDevice>(root.GetRawText(), options),
            "AecElectricalCircuit" => JsonSerializer.Deserialize<AecElectricalCircuit>(root.GetRawText(), options),
            "AecWireRun" => JsonSerializer.Deserialize<AecWireRun>(root.GetRawText(), options),
            "AecPlumbingFixture" => JsonSerializer.Deserialize<AecPlumbingFixture>(root.GetRawText(), options),
            "AecPipeRun" => JsonSerializer.Deserialize<AecPipeRun>(root.GetRawText(), options),
            "AecDuctRun" => JsonSerializer.Deserialize<AecDuctRun>(root.GetRawText(), options),
            "AecAirTerminal" => JsonSerializer.Deserialize<AecAirTerminal>(root.GetRawText(), options),
            "AecDuctFitting" => JsonSerializer.Deserialize<AecDuctFitting>(root.GetRawText(), options),
            "AecAcUnit" => JsonSerializer.Deserialize<AecAcUnit>(root.GetRawText(), options),
            "AecCableTray" => JsonSerializer.Deserialize<AecCableTray>(root.GetRawText(), options),
            // Block library entities.
            "CadBlockReference" => JsonSerializer.Deserialize<CadBlockReference>(root.GetRawText(), options),
            "CadArray" => JsonSerializer.Deserialize<CadArray>(root.GetRawText(), options),
            "CadHatch" => JsonSerializer.Deserialize<CadHatch>(root.GetRawText(), options),
            "CadXref" => JsonSerializer.Deserialize<CadXref>(root.GetRawText(), options),
            // Remaining second-tier entities.
            "CadImageReference" => JsonSerializer.Deserialize<CadImageReference>(root.GetRawText(), options),
            "CadPdfUnderlay" => JsonSerializer.Deserialize<CadPdfUnderlay>(root.GetRawText(), options),
            "CadDwfUnderlay" => JsonSerializer.Deserialize<CadDwfUnderlay>(root.GetRawText(), options),
            "CadDgnUnderlay" => JsonSerializer.Deserialize<CadDgnUnderlay>(root.GetRawText(), options),
            _ => throw new JsonException($"Unknown entity type: {typeDiscriminator}")
        };
        // Runs after deserialization so the legacy value overwrites whatever PhaseName the
        // subclass contract produced.
        ApplyLegacyPhase(root, entity);
        return entity;
    }

    /// <summary>
    /// Older files keep the phase in a "phase" field (name or enum number); map it onto
    /// <see cref="Entity.PhaseName"/> unless the file already carries "phaseName".
    /// </summary>
    private static void ApplyLegacyPhase(JsonElement root, Entity? entity)
    {
        if (entity is null)
            return;
        // A phaseName property in any casing marks the file as current, so a legacy phase field
        // beside it is ignored.
        if (TryGetPropertyIgnoreCase(root, "phaseName", out _))
            return;
        if (!TryGetPropertyIgnoreCase(root, "phase", out var phase))
            return;
        // Text is copied as is, without checking it against EntityPhase; for example "phase":
        // "Custom" makes PhaseName Custom.
        if (phase.ValueKind == JsonValueKind.String)
        {
            entity.PhaseName = phase.GetString() ?? entity.PhaseName;
            return;
        }
        // A number counts only if it fits in an int and is a defined EntityPhase value, and then
        // the member's name is stored; fractions, undefined numbers, null and other kinds leave
        // PhaseName unchanged.
        if (phase.ValueKind == JsonValueKind.Number && phase.TryGetInt32(out int value)
            && Enum.IsDefined(typeof(EntityPhase), value))
            entity.PhaseName = ((EntityPhase)value).ToString();
    }

    /// <summary>
    /// Scans properties in document order, comparing names ordinally ignoring case, so the first of
    /// repeated keys wins; root must be a JSON object or EnumerateObject throws.
    /// </summary>
    private static bool TryGetPropertyIgnoreCase(JsonElement root, string name, out JsonElement value)
    {
        foreach (var property in root.EnumerateObject())
        {
            if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Passing value.GetType() rather than Entity writes every property of the concrete class, not
    /// just those declared on Entity; Read can only load the result back if those properties
    /// include entityType.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, Entity value, JsonSerializerOptions options)
    {
        // Serialize as the runtime concrete type so all of its fields are written
        JsonSerializer.Serialize(writer, value, value.GetType(), options);
    }
}
