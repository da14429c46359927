using GalbeLix.Aec.Entities;
using GalbeLix.Aec.Model;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// PANELDIAGRAM — dựng sơ đồ một sợi từ các mạch điện trong bản vẽ. Quan hệ cha con lấy ở
/// trường <see cref="PanelCircuit.TuCon"/> của từng lộ, cùng nguồn với PANELSCHEDULE.
/// <para/>
/// Hỏi tên tủ rồi chỉ một điểm; nhập <c>*</c> hoặc Enter ở bước tên để vẽ toàn bộ. Gặp lại sơ
/// đồ cũ thì lệnh hỏi đôi: vẽ sơ đồ mới một chỗ khác, hay Enter để thay tại chỗ.
/// </summary>
public sealed class PanelDiagramCommand : CadCommandBase
{
    public const string CauTen = "Tên tủ cần vẽ sơ đồ <tất cả>:";
    public const string CauDiem = "Chỉ góc trên trái của sơ đồ:";
    public const string CauDiemThay = "Chỉ góc trên trái của sơ đồ mới hoặc <thay sơ đồ cũ tại chỗ>:";
    public const string Lop = "ELEC-SCHEDULE";

    public override string Name => "PANELDIAGRAM";

    private IReadOnlyList<PanelBoard> _tu = Array.Empty<PanelBoard>();
    private IReadOnlyList<string>? _goc;
    private List<Entity> _cu = new();
    private bool _hoiDiem;

    public override void Start(CommandContext ctx)
    {
        // Paper space is refused because the diagram is made of model entities; a layout viewport
        // would only show a projection of them.
        if (ctx.Document.DangOKhongGianGiay)
        {
            // Hình là đối tượng mô hình; bố trí khung nhìn trong giấy chỉ lọc hình chiếu,
            // không chuyển nó thành chi tiết giấy.
            ctx.Msg("PANELDIAGRAM: sơ đồ đặt trong không gian mô hình — về Model (hoặc vào một khung nhìn) rồi chạy lại.");
            ctx.Commands?.ReleaseActive();
            return;
        }
        // The board list is read once per run, so the name prompt, the lookup and the drawing all
        // use the same snapshot.
        _tu = PanelScheduleFromDrawing.DocTu(ctx.Document);
        if (_tu.Count == 0)
        {
            ctx.Msg(PanelScheduleFromDrawing.ChuaCoMach(Name));
            ctx.Commands?.ReleaseActive();
            return;
        }
        ctx.Msg($"{Name} — {_tu.Count} tủ điện: {string.Join(", ", _tu.Select(t => t.Ten))}.");
        ExpectsFreeText = true;
        Prompt = CauTen;
    }

    /// <summary>
    /// After a board is chosen, typed text is ignored and only a point or Enter moves the command
    /// on.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_hoiDiem)
            return CommandResult.Continue;
        var t = (text ?? "").Trim();
        if (t.Length == 0 || t == "*")
            return Chon(ctx, null);
        // An exact ordinal match wins first. A case-insensitive match is taken only when exactly
        // one board fits, so "db1" never picks between "DB1" and "Db1".
        var tu = _tu.FirstOrDefault(x => string.Equals(x.Ten, t, StringComparison.Ordinal))
            ?? (_tu.Count(x => string.Equals(x.Ten, t, StringComparison.CurrentCultureIgnoreCase)) == 1
                ? _tu.First(x => string.Equals(x.Ten, t, StringComparison.CurrentCultureIgnoreCase))
                : null);
        if (tu == null)
        {
            // Nhập sai tên thì hỏi lại; không tự coi là "vẽ tất cả" để khỏi vẽ nhầm quanh bản vẽ.
            ctx.Msg($"Không có tủ tên \"{t}\". Gõ đúng tên một tủ trong danh sách trên, hoặc Enter để vẽ tất cả.");
            return CommandResult.Continue;
        }
        return Chon(ctx, tu.Ten);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // At the name prompt Enter means all boards. At the point prompt it means replace in
        // place, which needs an old diagram whose corner can be found.
        if (!_hoiDiem)
            return Chon(ctx, null);
        if (_cu.Count > 0 && SoDoMotSoi.GocSoDoCu(_cu) is { } goc)
            return Dat(ctx, goc);
        ctx.Msg("PANELDIAGRAM: cần chỉ một điểm để đặt sơ đồ.");
        return CommandResult.Continue;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        return _hoiDiem ? Dat(ctx, point) : CommandResult.Continue;
    }

    private CommandResult Chon(CommandContext ctx, string? ten)
    {
        // A null filter means every board is drawn. Otherwise the list holds the one chosen name,
        // and the old-diagram search uses the same name.
        _goc = ten != null ? new[] { ten } : null;
        _cu = SoDoMotSoi.TimSoDoCu(ctx.Document, ten);
        _hoiDiem = true;
        ExpectsFreeText = false;
        // The replace prompt is shown only when an old diagram was found, since Enter can only
        // reuse a corner that exists.
        Prompt = _cu.Count > 0 ? CauDiemThay : CauDiem;
        return CommandResult.Continue;
    }

    private CommandResult Dat(CommandContext ctx, Vec2 goc)
    {
        var doc = ctx.Document;
        var ct = doc.ActiveConstruct;
        // With no active construct there is nowhere to add or restore entities, so nothing is
        // removed.
        if (ct == null)
            return CommandResult.Cancelled;
        var lop = doc.GetOrCreateLayer(Lop);
        var ket = SoDoMotSoi.Dung(_tu, _goc, goc, lop.Id, doc.ActiveLevelId);
        var moi = ket.Vat;
        // The old and new sets are captured in locals so the undo and redo lambdas keep working on
        // them after later runs reset the fields.
        var cu = _cu;
        // Hình trên dây là liên kết, xóa nó trơ ra thì dây mồ côi — nên đi cùng, và undo trả về.
        var goCu = cu.Count > 0 ? doc.RemoveEntities(cu, datTayCam: true) : ReferenceDetach.Empty;
        foreach (var e in moi)
            doc.AddEntity(e);
        ctx.Undo.Push(new LambdaUndo(Name, () =>
        {
            // Undo removes the new diagram first, then restores the old one and reattaches the
            // wires that referred to it.
            doc.RemoveEntitiesIn(ct, moi, datTayCam: false);
            if (cu.Count > 0)
            {
                doc.RestoreEntities(ct, cu);
                goCu.Undo(); // trả cả hình cũ lẫn dây trỏ vào nó
            }
            ctx.Redraw();
        }, () =>
        {
            // Redo detaches the old diagram without keeping references, mirroring the state left
            // after the first run.
            if (cu.Count > 0)
                doc.RemoveEntitiesIn(ct, cu, datTayCam: false);
            doc.RestoreEntities(ct, moi);
            ctx.Redraw();
        }));
        ctx.Msg(cu.Count > 0
            ? $"PANELDIAGRAM — đã thay sơ đồ cũ: {ket.SoTu} tủ ({ket.SoLo} lộ)."
            : $"PANELDIAGRAM — đã vẽ sơ đồ một sợi {ket.SoTu} tủ ({ket.SoLo} lộ).");
        // The same loop can be reported more than once by the builder, so duplicates are dropped
        // before messaging.
        foreach (var mv in ket.VongLap.Distinct())
            ctx.Msg($"PANELDIAGRAM: vòng cấp điện {mv} — tủ lặp lại chỉ ghi tên ở cột phụ tải, không vẽ lại.");
        ctx.Msg($"{Name}: aptomat và tiết diện dây là gợi ý dựng hồ sơ theo thang thiết bị thông dụng, không thay thế tính toán của kỹ sư điện.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
