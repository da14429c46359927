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

    internal static CadDocument Read(string path) => DxfReader.Read(path);
}
