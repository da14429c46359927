/*
 * Declares the private helper types shared by the partial parts of the DWG exchange class. One is
 * an index of plan entities keyed by Guid, and several immutable records carry attribute, block,
 * hatch-scale and xref data. The last is a mutable state holder whose collections are get-only, so
 * they can be added to but never replaced.
 */
using ACadSharp;
using ACadSharp.Attributes;
using ACadSharp.Blocks;
using ACadSharp.Classes;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using GalbeLix.Aec;
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using SkiaSharp;
using Color = ACadSharp.Color;
using Entity = GalbeLix.Core.Entities.Entity;
using Hatch = ACadSharp.Entities.Hatch;
using Ellipse = GalbeLix.Core.Entities.CadEllipse;
using Point = GalbeLix.Core.Entities.CadPoint;
using Spline = GalbeLix.Core.Entities.CadSpline;

namespace GalbeLix.IO.Dwg;

public sealed partial class ACadSharpDwgExchange : IDwgExporter, IDwgImporter
{
    private sealed partial class AecPlanIndex
    {
        /// <summary>
        /// Private init means only code inside this class can set these properties. Each one
        /// defaults to an empty collection, so a fresh index is never null.
        /// </summary>
        public Dictionary<Guid, Entity> Members { get; private init; } = [];

        public Dictionary<Guid, AecStirrup> StirrupByMember { get; private init; } = [];

        public Dictionary<Guid, AecElectricalCircuit> Circuits { get; private init; } = [];

        public BanDoNhayVuot NhayVuot { get; private init; } = BanDoNhayVuot.Rong;

        public Dictionary<Guid, AecPipeRun> Pipes { get; private init; } = [];
    }

    /// <summary>
    /// As a readonly record struct, two values are equal only when all four fields match.
    /// </summary>
    private readonly record struct ThuocTinhRa(
        string The,
        string LoiNhac,
        string GiaTri,
        bool Hien);

    private sealed record MoTaKhoi(
        string TenGoc,
        string Khoa,
        Entity Mau,
        Vec2 ViTri,
        double GocRad,
        Vec2 NhanCucBo,
        Vec2 NeoNhan,
        IReadOnlyList<ThuocTinhRa> ThuocTinh);

    private sealed record TiLeGocCho(
        Hatch VungTo,
        XRecord GiuCho,
        Scale TiLe,
        double K,
        bool MacDinh);

    // Thành viên: xem phần ở ACadSharpDwgExchange.AttributesHatchScale.cs.
    private sealed partial class HatchTho
    {
    }

    /// <summary>
    /// Doc is required, so creating this without setting it does not compile.
    /// </summary>
    private sealed class XrefKhiGhi
    {
        public required ProjectDocument Doc { get; init; }

        public bool LaDxf { get; init; }

        /// <summary>
        /// Keys are matched by object identity, so two distinct CadXref instances with equal
        /// contents get separate entries.
        /// </summary>
        public Dictionary<CadXref, string> KhoiCuaXref { get; } =
            new(ReferenceEqualityComparer.Instance);

        /// <summary>
        /// Keys are compared ignoring case, so names differing only in letter case share one entry.
        /// </summary>
        public Dictionary<string, string> KhoiTheoTienTo { get; } =
            new(StringComparer.OrdinalIgnoreCase);

        public HashSet<string> TienToDaGiai { get; } =
            new(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, string> TenTrongTep { get; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Unlike the maps above, this one is case-sensitive.
        /// </summary>
        public Dictionary<string, string> TenTam { get; } =
            new(StringComparer.Ordinal);

        /// <summary>
        /// Duplicate strings are stored once.
        /// </summary>
        public HashSet<string> CanhBao { get; } = new(StringComparer.Ordinal);
    }

    private sealed record XrefTrongTep(
        string TenRennobex,
        string Duong,
        bool Phu);
}
