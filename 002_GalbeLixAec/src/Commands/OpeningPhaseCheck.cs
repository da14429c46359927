using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// Cảnh báo khi đặt ô mở vào tường thuộc giai đoạn KHÁC ô mở.
/// </summary>
public static class OpeningPhaseCheck
{
    public static void Warn(CommandContext ctx, Entity opening, AecWall wall, string tenLenh)
    {
        var phaseMo   = (opening.PhaseName ?? "").Trim();
        var phaseTuong = (wall.PhaseName ?? "").Trim();
        // A missing or whitespace-only phase on either side means there is nothing to compare, so
        // no warning is given.
        if (phaseMo.Length == 0 || phaseTuong.Length == 0) return;                 // một bên chưa phải giai đoạn → không so
        // Phase names are compared trimmed and case-insensitive, so "Mới" and "mới " count as the
        // same phase.
        if (string.Equals(phaseMo, phaseTuong, StringComparison.OrdinalIgnoreCase)) return;

        ctx.Msg($"{tenLenh}: lưu ý — đang đặt vào tường thuộc giai đoạn '{phaseTuong}' " +
            $"trong khi ô mở thuộc giai đoạn '{phaseMo}'. Kiểm lại nếu đây không phải ý định.");
    }
}
