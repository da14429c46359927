/*
 * Prints the local time, the document's created and modified times, and an elapsed-time counter
 * kept for each document. It then takes options to show these again or to start, stop or zero that
 * counter. Counter state lives in a ConditionalWeakTable keyed by ProjectDocument, so each
 * document has its own entry and the entry does not keep the document alive. Every option returns
 * Continue, so the command stays open until Enter or empty text.
 */
using System.Runtime.CompilerServices;
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Commands;

/// <summary>TIME — liệt kê ngày/giờ tài liệu và đồng hồ người dùng (D / ON / OFF / R).</summary>
public sealed class TimeCommand : CadCommandBase
{
    private const string CauHoi = "Nhập tùy chọn [D=hiện lại/ON=bật đồng hồ/OFF=tắt đồng hồ/R=đặt lại]:";

    /// <summary>Đồng hồ gắn theo tài liệu (mặc định đang chạy từ lúc tạo).</summary>
    private static readonly ConditionalWeakTable<ProjectDocument, DongHoNguoiDung> DongHo = new();

    /// <summary>
    /// DaChay holds time from finished intervals, and while Bat is true, BatDauLuc marks the start
    /// of the interval still running. A new entry starts running when it is constructed, which is
    /// the first lookup for its document.
    /// </summary>
    private sealed class DongHoNguoiDung
    {
        public TimeSpan DaChay;
        public bool Bat = true;
        public DateTime? BatDauLuc = DateTime.Now;

        public TimeSpan TongThoiGian(DateTime now)
        {
            // Example: a DaChay of 5 minutes and a start at 10:00, read at 10:03, gives 8 minutes;
            // when stopped, only DaChay counts.
            var chayTiep = Bat && BatDauLuc is { } bd ? now - bd : TimeSpan.Zero;
            return DaChay + chayTiep;
        }
    }

    public override string Name => "TIME";

    public override void Start(CommandContext ctx)
    {
        ctx.Msg("TIME");
        EchoTime(ctx, DateTime.Now);
        Prompt = CauHoi;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var option = text.Trim().ToUpperInvariant();
        if (option.Length == 0)
            return CommandResult.Completed;

        var now = DateTime.Now;
        var dongHo = DongHo.GetValue(ctx.Document, static _ => new DongHoNguoiDung());

        switch (option)
        {
            case "D" or "DISPLAY":
                EchoTime(ctx, now);
                return CommandResult.Continue;

            case "ON":
                // The start is reset only when the counter is stopped, so repeating ON does not
                // lose the running interval.
                if (!dongHo.Bat)
                {
                    dongHo.Bat = true;
                    dongHo.BatDauLuc = now;
                }

                ctx.Msg("TIME: đồng hồ người dùng đang chạy.");
                return CommandResult.Continue;

            case "OFF":
                if (dongHo.Bat)
                {
                    // The total is taken before Bat is cleared; reversing these lines would drop
                    // the running interval.
                    dongHo.DaChay = dongHo.TongThoiGian(now);
                    dongHo.Bat = false;
                    dongHo.BatDauLuc = null;
                }

                ctx.Msg("TIME: đồng hồ người dùng đã dừng.");
                return CommandResult.Continue;

            case "R" or "RESET":
                dongHo.DaChay = TimeSpan.Zero;
                // Reset keeps the on/off state: a running counter restarts from now, and a stopped
                // one stays stopped at zero.
                dongHo.BatDauLuc = dongHo.Bat ? now : null;
                ctx.Msg("TIME: đồng hồ người dùng đã đặt lại về 0.");
                return CommandResult.Continue;

            default:
                ctx.Msg($"TIME: không nhận \"{text.Trim()}\" — dùng D, ON, OFF, R hoặc Enter để xong.");
                return CommandResult.Continue;
        }
    }

    public static void EchoTime(CommandContext ctx, DateTime localNow)
    {
        ctx.Msg($"  Local: {localNow:yyyy-MM-dd HH:mm:ss}");
        var doc = ctx.Document;
        if (doc.CreatedUtc is { } created)
            ctx.Msg($"  Created: {created.ToLocalTime():yyyy-MM-dd HH:mm:ss}");
        if (doc.ModifiedUtc is { } modified)
            ctx.Msg($"  Modified: {modified.ToLocalTime():yyyy-MM-dd HH:mm:ss}");

        var dongHo = DongHo.GetValue(doc, static _ => new DongHoNguoiDung());
        var tong = dongHo.TongThoiGian(localNow);
        // Hours come from TotalHours cast to int, so totals past a day still print fully: 26 h 5
        // min 3 s prints as 26:05:03.
        ctx.Msg($"  Đồng hồ người dùng: {(dongHo.Bat ? "đang chạy" : "đã dừng")}, {(int)tong.TotalHours:00}:{tong.Minutes:00}:{tong.Seconds:00}");
    }
}
