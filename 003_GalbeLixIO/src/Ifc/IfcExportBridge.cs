namespace GalbeLix.IO.Ifc;

using System.Globalization;
using GalbeLix.Aec.Commands;
using GalbeLix.Core.Document;

/// <summary>Bridge HTML → <see cref="IfcExporter"/>: build <see cref="IfcExportOptions"/> from the open doc + message,
/// write the STEP file atomically (→ <see cref="AtomicFile"/>), and return a human status line for the message box
/// (count of entities ≈ BIM complexity, schema, size, + the warnings so nothing is hiding).</summary>
public static class IfcExportBridge
{
    /// <summary>Export the whole document to <paramref name="path"/> (must be &lt;c&gt;.ifc&lt;/c&gt;) as IFC4 — report line.</summary>
    public static string Export(ProjectDocument doc, string path, double defaultWallHeightMm)
    {
        var result = Write(doc, path, new IfcExportOptions
        {
            Schema = IfcSchema.Ifc4,
            FileName = Path.GetFileName(path),
            DefaultWallHeightMm = defaultWallHeightMm,
            Styles = AecCommandBootstrap.Styles,
        });
        // ByteCount runs after Write, so the size reported is what was written.
        string msg = $"IFCOUT: đã xuất {result.SchemaName} ra {path} " +
                     $"({result.EntityCount} thực thể, {ByteCount(path)}).";
        if (result.Warnings.Count > 0) msg += " " + Summarise(result.Warnings);
        return msg;
    }

    /// <summary>Write the STEP text via <see cref="AtomicFile"/>; never half a file.</summary>
    public static IfcExportResult Write(ProjectDocument doc, string path, IfcExportOptions options)
    {
        // The whole text is built before anything touches the disk, so an exporter exception
        // leaves the target path untouched.
        var result = IfcExporter.Export(doc, options);
        AtomicFile.WriteAllText(path, result.Text, null);
        return result;
    }

    /// <summary>The on-disk size as a comma-grouped ASCII number — locale-neutral (tests + reportable text stay stable).</summary>
    private static string ByteCount(string path)
    {
        try
        {
            // FileNotFoundException derives from IOException, so a file that vanished between the
            // write and this read still gets the fallback text instead of throwing.
            long bytes = new FileInfo(path).Length;
            // Invariant N0 groups with commas and no decimals: 1234567 becomes "1,234,567 byte"
            // whatever the UI culture.
            return bytes.ToString("N0", CultureInfo.InvariantCulture) + " byte";
        }
        catch (IOException)
        {
            return "không đọc lại được kích thước";
        }
    }

    /// <summary>Up to 3 warnings, then "…and N more" — enough to spot real problems, short enough for the message box.</summary>
    private static string Summarise(IReadOnlyList<string> warnings)
    {
        string head = string.Join(" ", warnings.Take(3).Select(w => "⚠ " + w));
        // With 5 warnings, the first 3 are shown and the suffix counts the remaining 2.
        return warnings.Count > 3 ? head + $" (…và {warnings.Count - 3} cảnh báo nữa)" : head;
    }
}
