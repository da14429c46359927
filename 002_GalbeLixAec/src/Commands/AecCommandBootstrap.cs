/*
 * Wires the AEC module into the command engine. Register first loads the architecture catalog into
 * the shared Styles library, then registers selection kinds, the script and entity-reference
 * hooks, the level display and the move hooks. It then binds each command name and its aliases to
 * a factory. Last, it hands the engine to the other discipline groups so they can register their
 * own commands. Styles is one static instance, and every style-aware command and the library
 * import and export commands receive it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Aec.Model;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Document;
using GalbeLix.Aec.Entities;

namespace GalbeLix.Aec.Commands;

/// <summary>Đăng ký lệnh AEC.</summary>
public static class AecCommandBootstrap
{
    private const string TenBuocDoiHinh = "dời hình";

    /// <summary>Đăng ký loại chọn của AEC.</summary>
    private static void RegisterQSelectKinds()
    {
        // Kinds are matched with an `is` type test, so a subclass of one of these entity types
        // also counts under its keyword.
        EntityKindRegistry.Register("WALL", "Tường", e => e is AecWall);
        EntityKindRegistry.Register("DOOR", "Cửa đi", e => e is AecDoor);
        EntityKindRegistry.Register("WINDOW", "Cửa sổ", e => e is AecWindow);
        EntityKindRegistry.Register("OPENING", "Ô mở", e => e is AecOpening);
        EntityKindRegistry.Register("SPACE", "Phòng", e => e is AecSpace);
        EntityKindRegistry.Register("COLUMN", "Cột", e => e is AecColumn);
        EntityKindRegistry.Register("BEAM", "Dầm", e => e is AecBeam);
        EntityKindRegistry.Register("STAIR", "Thang", e => e is AecStair);
        EntityKindRegistry.Register("ROOF", "Mái", e => e is AecRoof);
        EntityKindRegistry.Register("SLAB", "Sàn", e => e is AecSlab);
        // Tên kiểu (style) của cửa đi, cửa sổ, tường; chỉ nhận khi có đối tượng khớp.
        EntityKindRegistry.RegisterFallback("aec-style", (doc, keyword) =>
        {
            // A null return means this fallback declines the keyword.
            if (string.IsNullOrWhiteSpace(keyword)) return null;
            var ten = keyword.Trim();
            // Matching trims the keyword and ignores case: the keyword " std" becomes "std" and
            // matches a door, window or wall whose StyleName is "STD".
            bool khop(Entity e)
                => (e is AecDoor d && string.Equals(d.StyleName, ten,
                       StringComparison.OrdinalIgnoreCase))
                || (e is AecWindow w && string.Equals(w.StyleName, ten,
                       StringComparison.OrdinalIgnoreCase))
                || (e is AecWall wl && string.Equals(wl.StyleName, ten,
                       StringComparison.OrdinalIgnoreCase));
            // The same local function is both the existence check and the returned filter, so an
            // accepted keyword selects exactly the entities that made it accepted.
            return doc.ActiveEntities.Any(khop) ? khop : null;
        });
    }

    /// <summary>
    /// Trước khi dời hình: các lưới trục trong lựa chọn được hút theo phần tử. Sau khi dời:
    /// lưới trục trong lựa chọn được áp lại, các lưới trục khác trong bản vẽ được hút lại.
    /// Mỗi bước ghi Undo dưới cùng một tên.
    /// </summary>
    private static void NoiMocDoiHinh()
    {
        // Before the move, only grids inside the moved set are absorbed.
        HostedDimFollow.TruocKhiDoiHinh = (ctx, tap) =>
        {
            foreach (var lr in tap.OfType<AecAxisGrid>())
                AxisGridSync.AbsorbWithUndo(ctx, lr, TenBuocDoiHinh);
        };
        HostedDimFollow.SauKhiDoiHinh = (ctx, tap) =>
        {
            // Ids of the moved grids are collected once, so each grid in the loop below is checked
            // with a hash lookup.
            var tham = new HashSet<Guid>(tap.OfType<AecAxisGrid>().Select(g => g.Id));
            // ToList takes a snapshot, so ActiveEntities is not being enumerated while the
            // undo-recording sync calls run.
            foreach (var lr in ctx.Document.ActiveEntities.OfType<AecAxisGrid>().ToList())
            {
                // A moved grid has its stored state reapplied after the move. A grid outside the
                // moved set absorbs the new positions instead.
                if (tham.Contains(lr.Id)) AxisGridSync.ApplyWithUndo(ctx, lr, TenBuocDoiHinh);
                else AxisGridSync.AbsorbWithUndo(ctx, lr, TenBuocDoiHinh);
            }
        };
    }

    public static void Register(CommandEngine engine)
    {
        // Nạp nội dung kiến trúc và áp vào bảng style.
        GalbeLix.Aec.Catalog.ArchitectureContent.EnsureLoaded()
            .ApplyStyles(Styles);
        RegisterQSelectKinds();
        HamKichBanAecBootstrap.Register();
        GalbeLix.Core.Entities.CoreEntityReferences.Register();
        GalbeLix.Aec.Entities.AecEntityReferences.Register();
        GalbeLix.Aec.Display.CaoDoCauKien.DangKy();
        NoiMocDoiHinh();

        // Each name in the array maps to the same factory, and every run builds a new command
        // object, so the only state that runs share is Styles.
        engine.RegisterMany(new[] { "WALL", "WALLADD", "ADWALL" }, () => new WallCommand(Styles));
        engine.RegisterMany(new[] { "DOOR", "DOORADD", "ADDOOR" }, () => new DoorCommand(Styles));
        engine.RegisterMany(new[] { "WINDOW", "WINDOWADD", "ADWINDOW" }, () => new WindowCommand(Styles));
        engine.Register("OPENING", () => new OpeningCommand());
        engine.Register("SPACE", () => new SpaceCommand());
        engine.RegisterMany(new[] { "SLAB", "SLABADD", "ADSLAB" }, () => new SlabCommand());
        engine.RegisterMany(new[] { "SLABHOLE", "SLABOPENING" },
            () => new SlabHoleCommand());
        engine.Register("SLABEDIT", () => new SlabEditCommand());
        engine.Register("SLABLIST", () => new SlabListCommand());
        engine.Register("REVERSE", () => new ReverseWallCommand());
        engine.Register("AECDIMENSION", () => new AecDimensionCommand());
        engine.RegisterMany(new[] { "WALLCLEANUP", "WCLEAN" }, () => new WallCleanupCommand());
        engine.RegisterMany(new[] { "AECHEIGHT", "AECH" }, () => new AecHeightCommand());
        engine.RegisterMany(new[] { "LEVELCHECK", "LVCHECK" }, () => new LevelCheckCommand());

        // Liệt kê style.
        engine.Register("WALLSTYLE", () => new StyleListCommand("WALLSTYLE", Styles));
        engine.Register("DOORSTYLE", () => new StyleListCommand("DOORSTYLE", Styles));
        engine.Register("WINDOWSTYLE", () => new StyleListCommand("WINDOWSTYLE", Styles));

        // Thư viện style kiến trúc: xuất / nhập.
        engine.Register("LIBEX", () => new LibExportCommand(Styles));
        engine.Register("LIBIM", () => new LibImportCommand(Styles));

        // The remaining discipline groups register their own command names on this same engine.
        StructureGridCommands.Register(engine);
        FoundationCommands.Register(engine);
        MemberSectionCommands.Register(engine);
        MepElectricalCommands.Register(engine);
        MepHvacCommands.Register(engine);
        MepPlumbingCommands.Register(engine);
        MepClashCommands.Register(engine);
        NhayVuotCommands.Register(engine);
        MepLegendCommands.Register(engine);
        MepConvertCommands.Register(engine);
        PanelScheduleCommands.Register(engine);
        PanelDiagramCommands.Register(engine);
        RebarCommands.Register(engine);

    }

    /// <summary>Bảng style dùng chung.</summary>
    public static GalbeLix.Aec.Styles.StyleLibrary Styles { get; } = new();
}
