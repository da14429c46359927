// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
namespace ACadSharp.IO.DWG;

/// <summary>
/// Binary DWG is beyond the stand-in: a ".dwg" file it writes holds the same ASCII DXF text as
/// <see cref="DxfWriter"/> writes (with the gradients that the exchange otherwise adds to DXF text
/// itself), and <see cref="DwgReader"/> reads that text back.
/// </summary>
internal static class DwgTextFile
{
    internal static void Write(string path, CadDocument doc) =>
        File.WriteAllText(path, DxfWriter.ToText(doc, new DxfWriterConfiguration { WriteDynamicBlockData = true }, dwg: true),
            new System.Text.UTF8Encoding(false));

    /// <summary>Reads the DXF text; a binary DWG (it starts with its version, "AC10..") is refused.</summary>
    internal static CadDocument Read(string path)
    {
        using (var f = File.OpenRead(path))
        {
            var head = new byte[4];
            if (f.Read(head, 0, 4) == 4 && head[0] == 'A' && head[1] == 'C' && head[2] == '1')
                throw new NotSupportedException($"'{Path.GetFileName(path)}' is a binary DWG, which the ACadSharp stand-in cannot read; save it as DXF.");
        }
        return DxfReader.Read(path);
    }
}
