using System;
using System.Collections.Generic;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;

/// <summary>One crossing notch on a routed cable centerline: segment index <see cref="Doan"/> and the
/// half-open interval <c>[TuMm, DenMm)</c> in that centerline's arc length, mm.</summary>
public readonly record struct ChoNhay(int Doan, double TuMm, double DenMm);

/// <summary>Precomputed notch intervals per route, plus the drawing-wide totals.</summary>
public sealed class BanDoNhayVuot
{
    private readonly Dictionary<Guid, IReadOnlyList<ChoNhay>> _theoTuyen;

    /// <summary>
    /// The dictionary is kept as passed, not copied.
    /// </summary>
    internal BanDoNhayVuot(Dictionary<Guid, IReadOnlyList<ChoNhay>> theoTuyen, int soGiao, long soCap)
    {
        _theoTuyen = theoTuyen;
        SoGiaoDiem = soGiao;
        SoCapDaSo = soCap;
    }

    /// <summary>Crossing count.</summary>
    public int SoGiaoDiem { get; }
    public long SoCapDaSo { get; }

    /// <summary>
    /// Shared empty map; CoNhay is false for every route.
    /// </summary>
    public static BanDoNhayVuot Rong { get; } = new BanDoNhayVuot(
        new Dictionary<Guid, IReadOnlyList<ChoNhay>>(), 0, 0);

    /// <summary>Whether this route has an entry in the notch map.</summary>
    public bool CoNhay(Guid tuyen) => _theoTuyen.ContainsKey(tuyen);

    /// <summary>The route's crossing notch intervals (empty when none).</summary>
    public IReadOnlyList<ChoNhay> ChoNhayCua(Guid tuyen) =>
        _theoTuyen.TryGetValue(tuyen, out var ds) ? ds : Array.Empty<ChoNhay>();

    /// <summary>Build the route's notch shape for <paramref name="path"/>.</summary>
    public HinhTuyenNhay HinhCua(Guid tuyen, IReadOnlyList<Vec2>? path)
        => NhayVuotTuyen.Hinh(path, ChoNhayCua(tuyen));
}

/// <summary>The route's notch shape.</summary>
/// <param name="Doan">Drawn wire segments (start → end).</param>
/// <param name="Cung">Per-notch arc data.</param>
public sealed record HinhTuyenNhay(
    IReadOnlyList<(Vec2 Start, Vec2 End)> Doan,
    IReadOnlyList<(Vec2, double, double, double)> Cung);
