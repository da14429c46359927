using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using GalbeLix.IO;
using GalbeLix.IO.Dwg;

namespace GalbeLix.AutoCAD;

/// <summary>
/// Resolves a bridge-source file to its AdCreateIntent[] script,
/// dispatching by filename suffix:
///  - `*.zalletia.json` / `*.galbelix.json` -> ProjectJsonStore -> AdBridgeMapper.MapFromDocument
///  - `*.aec.json`                           -> AecSideCar       -> AdBridgeMapper.MapFromSideCar
/// </summary>
public static class BridgeSourceLoader
{
    public static IReadOnlyList<AdCreateIntent> LoadOps(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Existence is checked before the suffix, so a missing file reports not-found even when
        // its suffix is unsupported.
        if (!File.Exists(path))
            throw new FileNotFoundException("Bridge source file not found.", path);

        string name = Path.GetFileName(path);
        // Matching uses the file name only and ignores case, so "Plan.GalbeLix.JSON" takes this
        // branch.
        if (name.EndsWith(".zalletia.json", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".galbelix.json", StringComparison.OrdinalIgnoreCase))
        {
            var editor = new ProjectJsonStore().Load(path).Item1;
            return AdBridgeMapper.MapFromDocument(editor);
        }
        if (name.EndsWith(".aec.json", StringComparison.OrdinalIgnoreCase))
        {
            string json = File.ReadAllText(path);
            // A side-car holding the JSON literal null deserializes to null and is rejected here;
            // malformed JSON throws from the deserializer instead.
            AecSideCar sc = JsonSerializer.Deserialize<AecSideCar>(json, AecSideCar.JsonOptions)
                ?? throw new InvalidDataException("Invalid .aec.json side-car.");
            return AdBridgeMapper.MapFromSideCar(sc);
        }

        throw new NotSupportedException(
            $"Bridge source must be *.zalletia.json or *.aec.json; got '{name}'.");
    }
}
