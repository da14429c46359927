using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using GalbeLix.Aec.Catalog;
using GalbeLix.Core.Entities;
using GalbeLix.IO.Dwg;

namespace GalbeLix.App;

/// <summary>Hình học của khối đọc từ DXF nguồn, đọc một lần rồi giữ lại theo tên khối.</summary>
internal static class SymbolDxfGeometry
{
    public static IReadOnlyList<Entity>? Load(SymbolBlockDto spec)
    {
        if (spec == null || string.IsNullOrWhiteSpace(spec.SourceDxf)) return null;
        lock (Gate)
        {
            // A failed read is cached as null under the same name, so a missing or unreadable file
            // is read only once and every later call returns null.
            if (Cache.TryGetValue(spec.Name, out var cho)) return cho;
            Interlocked.Increment(ref _soTepDaDoc);
            IReadOnlyList<Entity>? ketQua = null;
            try
            {
                // A scale of zero or less falls back to 25.4.
                double tiLe = spec.ScaleToMm <= 0 ? 25.4 : spec.ScaleToMm;
                // Reading the file while holding the lock means parallel callers for the same
                // block wait and read it once; callers for other blocks wait as well.
                ketQua = DxfSymbolImporter.TryImport(spec.SourceDxf, spec.Name, tiLe)?.Entities;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            Cache[spec.Name] = ketQua;
            return ketQua;
        }
    }

    private static readonly Dictionary<string, IReadOnlyList<Entity>?> Cache =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Gate = new();

    /// <summary>Số file DXF thực sự đọc. Đây KHÔNG phải số khối hay số bản chèn.</summary>
    private static int _soTepDaDoc;

    public static int SoTepDaDoc => Volatile.Read(ref _soTepDaDoc);
}
