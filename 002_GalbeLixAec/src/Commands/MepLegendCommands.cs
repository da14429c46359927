using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Aec.Catalog;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Aec.Commands;

public static class MepLegendCommands
{
    public static void Register(CommandEngine engine)
    {
        engine.RegisterMany(new[] { "MEPLEGEND", "CHUGIAI" }, () => new MepLegendCommand());
    }
}

/// <summary>
/// <c>MEPLEGEND</c> — heo ra bảng chú giải cho ký hiệu và hệ tuyến cơ điện của
/// vùng vừa quét.
/// </summary>
/// <remarks>
/// <para>
/// <b>Quyết định nhận.</b> Một ký hiệu nằm trong vùng nhưng không có mô tả trong
/// thư viện cơ điện thì <b>không vào bảng</b>.
/// </para>
/// <para>
/// <b>Đặt bảng và thay bảng.</b> Lệnh dựng bảng mới, rồi thả bảng cũ (nếu có)
/// <i>cùng</i> nhóm mới trong một thao tác, nên hoàn tác một bước sẽ trả cả
/// bảng mới lẫn bảng cũ.
/// </para>
/// </remarks>
public sealed class MepLegendCommand : CadCommandBase
{
    /// <summary>Nhãn dòng nhắc chọn vùng quét.</summary>
    public const string CauChon = "Chọn vùng quét <cả bản vẽ>:";

    /// <summary>Nhãn dòng nhắc chỉ điểm đặt.</summary>
    public const string CauDiem = "Chỉ góc trên trái của bảng chú giải:";

    /// <summary>Nhãn dòng nhắc chỉ điểm đặt khi sẽ thay bảng cũ.</summary>
    public const string CauDiemThay = "Chỉ góc trên trái của bảng chú giải mới hoặc <thay bảng cũ tại chỗ>:";

    /// <summary>Nguồn danh mục ký hiệu.</summary>
    public static Func<IEnumerable<SymbolBlockDto>> DanhMuc { get; set; }
        = () => ArchitectureContent.Current.Blocks;

    /// <summary>
    /// Scan result, kept between the scan step and the placement step.
    /// </summary>
    private List<DongChuGiai> _dong = new();
    /// <summary>
    /// The previous legend found after the scan; it is replaced when the new one is placed.
    /// </summary>
    private List<Entity> _cu = new();
    /// <summary>
    /// False while the command is asking for a region, true once rows exist and a point is awaited.
    /// </summary>
    private bool _hoiDiem;

    public override string Name => "MEPLEGEND";

    public override bool NhaTapChonSauKhiXong => true;

    // ------------------------------------------------------------------
    //  Quét
    // ------------------------------------------------------------------

    public override void Start(CommandContext ctx)
    {
        ctx.Msg("MEPLEGEND");
        var chon = ctx.Document.SelectedEntities().ToList();
        if (chon.Count > 0)
        {
            ctx.Document.ClearSelection();
            // An empty scan ends the command at once, since no point prompt would follow.
            if (!Quet(ctx, chon)) ctx.Commands?.ReleaseActive();
        }
        else
        {
            ExpectsSelection = true;
            Prompt = CauChon;
        }
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (!_hoiDiem)
        {
            var chon = ctx.Document.SelectedEntities().ToList();
            ctx.Document.ClearSelection();
            // Enter with nothing selected scans the whole model, which is what the default in the
            // region prompt offers.
            return Quet(ctx, chon.Count > 0 ? chon : ctx.Document.ModelEntities.ToList())
                ? CommandResult.Continue
                : CommandResult.Completed;
        }

        // Enter at the point prompt reuses the old legend's corner, so the new one replaces it in
        // place; with no old legend a point must be picked.
        var goc = _cu.Count > 0 ? ChuGiaiCoDien.GocBangCu(_cu) : null;
        if (goc is { } g) return Dat(ctx, g);
        ctx.Msg("MEPLEGEND: cần chỉ một điểm để đặt bảng chú giải.");
        return CommandResult.Continue;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Points picked during the region step are ignored.
        return _hoiDiem ? Dat(ctx, point) : CommandResult.Continue;
    }

    /// <returns>False nếu vùng không có dòng nào — bảng rỗng không đáng đặt lên bản vẽ.</returns>
    private bool Quet(CommandContext ctx, IReadOnlyList<Entity> vung)
    {
        _dong = ChuGiaiCoDien.QuetDong(ctx.Document, vung, DanhMuc());
        if (_dong.Count == 0)
        {
            ctx.Msg("Vùng quét không có ký hiệu cơ điện nào của thư viện, cũng không có tuyến dây hay tuyến ống.");
            return false;
        }

        // Quét trước, tìm bảng cũ sau: bảng cũ cũng là nhóm nhiều đối tượng và
        // sẽ lọt vào chính vùng quét nếu quét ở bước chọn.
        _cu = ChuGiaiCoDien.TimBangCu(ctx.Document);
        _hoiDiem = true;
        ExpectsSelection = false;
        Prompt = _cu.Count > 0 ? CauDiemThay : CauDiem;
        return true;
    }

    // ------------------------------------------------------------------
    //  Đặt
    // ------------------------------------------------------------------

    private CommandResult Dat(CommandContext ctx, Vec2 goc)
    {
        var doc = ctx.Document;
        var construct = doc.ActiveConstruct;
        // Without an active construct the undo actions would have no target, so nothing is
        // changed.
        if (construct is null) return CommandResult.Cancelled;

        // Mới trước, cũ sau: bảng cũ còn nằm tại chỗ khi bảng mới được dựng.
        var moi = ChuGiaiCoDien.Dung(doc, _dong, goc, doc.CurrentLayerId, doc.ActiveLevelId);
        var cu = _cu;

        // References to the old legend are kept and the detach is recorded, so undo can reattach
        // them after the entities are restored.
        var goCu = cu.Count > 0
            ? doc.RemoveEntities(cu, datTayCam: true)
            : ReferenceDetach.Empty;

        foreach (var e in moi) doc.AddEntity(e);

        // One undo entry covers both removing the old legend and adding the new one, so a single
        // undo brings back the old legend.
        ctx.Undo.Push(new LambdaUndo("MEPLEGEND",
            undo: () =>
            {
                doc.RemoveEntitiesIn(construct, moi);
                if (cu.Count > 0)
                {
                    doc.RestoreEntities(construct, cu);
                    goCu.Undo();
                }
                ctx.Redraw();
            },
            redo: () =>
            {
                if (cu.Count > 0) doc.RemoveEntitiesIn(construct, cu);
                doc.RestoreEntities(construct, moi);
                ctx.Redraw();
            }));

        int ky = _dong.Count(d => d.Loai == LoaiDongChuGiai.KyHieu);
        // Every row that is not a symbol is counted as a run system.
        int he = _dong.Count - ky;
        ctx.Msg(cu.Count > 0
            ? string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "MEPLEGEND — đã thay bảng chú giải cũ ({0} dòng: {1} ký hiệu, {2} hệ tuyến).", _dong.Count, ky, he)
            : string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "MEPLEGEND — bảng chú giải {0} dòng: {1} ký hiệu, {2} hệ tuyến.", _dong.Count, ky, he));
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
