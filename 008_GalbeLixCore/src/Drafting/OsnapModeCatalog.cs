/*
 * Lists the object-snap modes offered as checkboxes, each with a short code and label, and
 * converts between a combined mode value and per-mode on/off pairs. Snapshot expands a value into
 * one pair per Live item, in Live's order, and Combine ORs the enabled modes back together, so a
 * round trip drops any bits outside the Live modes. A second list orders the same fourteen modes
 * for the status-bar menu.
 */
using System.Collections.Generic;
using System.Linq;
using OsnapMode = GalbeLix.Core.Drafting.OsnapMode;

namespace GalbeLix.Core.Drafting;

/// <summary>
/// Catalog for OSNAP checkboxes — pure .NET, no WPF.
/// </summary>
public static class OsnapModeCatalog
{
    /// <summary>Live app group: End, Mid, Cen, Int, AppInt, Per, Nea, Quad, Tan, Ext, Node, Par, Ins, GeoCen.</summary>
    public static readonly Item[] Live =
    [
        new(OsnapMode.End,     "END", "Endpoint"),
        new(OsnapMode.Mid,     "MID", "Midpoint"),
        new(OsnapMode.Cen,     "CEN", "Center"),
        new(OsnapMode.Int,     "INT", "Intersection"),
        new(OsnapMode.AppInt,  "APP", "Apparent intersection"),
        new(OsnapMode.Per,     "PER", "Perpendicular"),
        new(OsnapMode.Nea,     "NEA", "Nearest"),
        new(OsnapMode.Quad,    "QUA", "Quadrant"),
        new(OsnapMode.Tan,     "TAN", "Tangent"),
        new(OsnapMode.Ext,     "EXT", "Extension"),
        new(OsnapMode.Node,    "NOD", "Node"),
        new(OsnapMode.Par,     "PAR", "Parallel"),
        new(OsnapMode.Ins,     "INS", "Insertion"),
        new(OsnapMode.GeoCen,  "GCE", "Geometric center"),
    ];

    public readonly record struct Item(OsnapMode Mode, string Code, string Label);

    /// <summary>
    /// Empty input or all-off pairs yield None, and duplicates are harmless because OR is
    /// idempotent: (End,true),(End,true),(Mid,false) gives End.
    /// </summary>
    public static OsnapMode Combine(IEnumerable<(OsnapMode mode, bool on)> flags)
    {
        var m = OsnapMode.None;
        foreach (var (mode, on) in flags)
            if (on) m |= mode;
        return m;
    }

    /// <summary>
    /// A pair is on when HasFlag finds every bit of that item's mode set in current.
    /// </summary>
    public static IReadOnlyList<(OsnapMode mode, bool on)> Snapshot(OsnapMode current) =>
        Live.Select(i => (i.Mode, current.HasFlag(i.Mode))).ToList();

    /// <summary>
    /// Osnap status bar menu order.
    /// </summary>
    public static readonly IReadOnlyList<OsnapMode> ThuTuMenuThanhTrangThai =
    [
        OsnapMode.End, OsnapMode.Mid, OsnapMode.Cen, OsnapMode.GeoCen, OsnapMode.Node,
        OsnapMode.Quad, OsnapMode.Int, OsnapMode.Ext, OsnapMode.Ins, OsnapMode.Per,
        OsnapMode.Tan, OsnapMode.Nea, OsnapMode.AppInt, OsnapMode.Par,
    ];
}
