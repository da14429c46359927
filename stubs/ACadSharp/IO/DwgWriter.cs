// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
// Binary DWG is beyond the stand-in: DwgWriter and DwgReader use the same ASCII DXF text as DxfWriter and DxfReader.
using ACadSharp.IO.DWG;

namespace ACadSharp.IO;

/// <summary>Options of <see cref="DwgWriter"/>.</summary>
public class DwgWriterConfiguration
{
    /// <summary>Write the dynamic block objects (the stand-in always writes them).</summary>
    public bool WriteDynamicBlockData { get; set; }
}

/// <summary>Writes a ".dwg" file: in the stand-in, ASCII DXF text (see <see cref="DwgTextFile"/>).</summary>
public static class DwgWriter
{
    public static void Write(string path, CadDocument doc, DwgWriterConfiguration? configuration = null) => DwgTextFile.Write(path, doc);
}

/// <summary>Reads a ".dwg" file written by <see cref="DwgWriter"/>: in the stand-in, ASCII DXF text.</summary>
public static class DwgReader
{
    public static CadDocument Read(string path) => DwgTextFile.Read(path);
}
