namespace GalbeLix.Core.Geometry;

/// <summary>N1 — one issue found while reading a pattern file, with its 1-based line.</summary>
public sealed record HatchPatternFileWarning(int Line, string Message);

/// <summary>
/// N1 — patterns parsed from ACAD.PAT-style text, plus the non-fatal warnings
/// gathered along the way.
/// </summary>
/// <param name="Version"><c>*VERSION</c> header value when present, otherwise <c>0</c>.</param>
public sealed record HatchPatternFileParse(
    IReadOnlyList<HatchPatternDef> Patterns,
    IReadOnlyList<HatchPatternFileWarning> Warnings,
    int Version);

/// <summary>
/// N1 — outcome of merging parsed patterns into the shared catalog.
/// </summary>
/// <param name="Added">Names that were added for the first time.</param>
/// <param name="Replaced">Names that already existed and replaced the previous definition.</param>
/// <param name="Warnings">Parse/validation warnings forwarded from <see cref="HatchPatternFileParse"/>.</param>
public sealed record HatchPatternFileLoad(
    IReadOnlyList<string> Added,
    IReadOnlyList<string> Replaced,
    IReadOnlyList<HatchPatternFileWarning> Warnings);
