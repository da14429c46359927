using System.Linq;
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;

namespace GalbeLix.Aec.Commands;

/// <summary>SPACEAUTO — tạo space tự động từ tường ở tầng đang mở.</summary>
public sealed class SpaceAutoCommand : CadCommandBase
{
    public override string Name => "SPACEAUTO";

    public override void Start(CommandContext ctx)
    {
        // Only walls on the open level are used, so rooms are never detected across floors.
        var walls = ctx.Document.ActiveEntities.OfType<AecWall>().ToList();
        // With no walls, the command stops after the message and creates no spaces.
        if (walls.Count == 0) { ctx.Msg("Không có tường."); return; }

        var daDoan = SpaceBoundaryDetector.DetectRooms(walls);

        var layer = ctx.Document.GetOrCreateLayer("SPACE").Id;
        // Numbering starts at 1 and only advances when there are several rooms. For example, three
        // rooms named "Phòng" become "Phòng 1", "Phòng 2" and "Phòng 3".
        var danDo = 1;
        foreach (var goiY in daDoan)
        {
            // Một tên gợi ý cho tất cả (Phòng 1 ...) thì bảng coi như trùng
            // lặp — tự đánh số khi có nhiều vùng, chỉ bỏ số khi chỉ có đúng
            // một phòng duy nhất trong vùng.
            var ten = daDoan.Count == 1
                ? goiY.SuggestedName
                : $"{goiY.SuggestedName} {danDo++}";

            // Each space is added with its own undo step under the SPACEAUTO label.
            ctx.AddNewWithUndo(new AecSpace
            {
                SpaceName = ten,
                Boundary = goiY.Boundary.ToList(),
                LayerId = layer,
                LevelId = ctx.Document.ActiveLevelId,
            }, "SPACEAUTO");
        }

        ctx.Msg($"SPACEAUTO: đã tạo {daDoan.Count} space.");
    }

    /// <summary>
    /// All work is done in Start, so Enter just ends the command.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}

/// <summary>
/// Trợ giúp AEC — không tạo gì, chỉ liệt kê lệnh và các cầu nối đang có.
/// </summary>
public sealed class RennobexAecHelpCommand : CadCommandBase
{
    public override string Name => "MEPOAEC";

    /// <summary>
    /// This command only prints messages; it creates nothing and leaves the layers unchanged.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        ctx.Msg("=== Bộ kiến trúc dựng sẵn trong ZalleTia — không cần phần mềm ngoài ===");
        ctx.Msg("Build: WALL|ADWALL DOOR|ADDOOR WINDOW|ADWINDOW OPENING SPACE");
        ctx.Msg("Structure: COLUMN|ADCOLUMN BEAM|ADBEAM ROOF|ADROOF AXISGRID|AXG AXISGRIDEDIT|AXGEDIT");
        ctx.Msg("Symbols: STAIR|ADSTAIR CURTAINWALL|CURTAIN|ADCURTAIN RAILING|ADRAILING");
        ctx.Msg("Helpers: REVERSE SPACEAUTO SCHEDULE TAG ELEVDRAW SECTION AECDIMENSION WALLCLEANUP|WCLEAN WALLSTYLE DOORSTYLE WINDOWSTYLE");
        ctx.Msg("Bóc khối lượng: KHOILUONG|KLOUT (bê tông m³, khối xây m³, thép kg, diện tích m², mét dài lan can/đố vách/mép mái, dây và ống mét dài — cả công trình)");
        ctx.Msg("Chiều cao: AECHEIGHT|AECH (tường/ô mở/thang, thêm B<số> để khai bề dày bản thang) LEVELCHECK|LVCHECK (soát chiều cao tầng, hở tầng) ELEVAUDIT|SOATCAODO (soát cao độ từng cấu kiện)");
        ctx.Msg("Chạy thử cầu nối: BRIDGEPLAN|ADBRIDGE (chỉ ánh xạ ý định — không tạo đối tượng của phần mềm chủ)");
        ctx.Msg("Ghi chú: AD* là bí danh lệnh ZalleTia (Aec*). Đối tượng của phần mềm chủ chỉ tạo khi chạy trong bộ nối Tier C.");
        ctx.Msg("Gõ lệnh trên hoặc bấm tab Architecture.");
    }
}
