namespace GalbeLix.Core.Script;

/// <summary>
/// Output sink that keeps the written lines in memory.
/// </summary>
public sealed class DongLenhGhiNho : IDongLenh
{
    /// <summary>
    /// Unbounded here; BoDinhTri.GhiRa applies its line limit before forwarding.
    /// </summary>
    private readonly List<string> _dong = [];

    /// <summary>Lines written, in order.</summary>
    public IReadOnlyList<string> Dong => _dong;

    /// <summary>Stores a line.</summary>
    public void Ghi(string dong) => _dong.Add(dong);
}
