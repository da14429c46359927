/*
 * Handles two settings on the command line. NhanTuyenLenh builds the prompt for a label repeat
 * interval and validates the reply, using a number reader that the caller supplies.
 * NhayVuotCommand sets the document's crossing-jump mode from a single digit from 0 to 2, and
 * records an undo step only when the mode actually changes. NhayVuotCommands binds two command
 * names to a factory that creates a new NhayVuotCommand.
 */
using System.Globalization;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Undo;

namespace GalbeLix.Aec.Commands;

internal static class NhanTuyenLenh
{
    /// <summary>
    /// The current interval is shown rounded to whole millimetres by the "0" format, so 250.6
    /// appears as &lt;251&gt;.
    /// </summary>
    public static string PromptKhoangLap(double khoangHienTai)
        => $"Khoảng lặp nhãn dọc tuyến (mm, 0 = tắt nhãn) <{khoangHienTai:0}>:";

    /// <summary>
    /// Parsing is delegated to docSo; this method only enforces the range. Zero is accepted and
    /// means labels are off. A failed parse, NaN, infinity or a negative value sets khoang to 0,
    /// prints a hint and returns false.
    /// </summary>
    public static bool Doc(string? text, Func<string?, (bool hopLe, double giaTri)> docSo, CommandContext ctx, out double khoang)
    {
        var (hopLe, giaTri) = docSo(text);
        if (!hopLe || !double.IsFinite(giaTri) || giaTri < 0)
        {
            khoang = 0;
            ctx.Msg("Khoảng lặp nhãn là số mm không âm; 0 = tắt nhãn.");
            return false;
        }
        khoang = giaTri;
        if (giaTri > 0)
            ctx.Msg($"Nhãn dọc tuyến lặp mỗi {giaTri:0} mm.");
        else
            ctx.Msg("Tắt nhãn dọc tuyến.");
        return true;
    }
}

/// <summary>Đăng ký lệnh điện — xem <see cref="NhayVuotCommand"/>.</summary>
public static class NhayVuotCommands
{
    public static void Register(CommandEngine engine)
    {
        engine.RegisterMany(new[] { "NHAYVUOT", "MEPHOP" }, () => new NhayVuotCommand());
    }
}

/// <summary>
/// NHAYVUOT — chế độ vẽ nhảy vượt tại chỗ dây/ống giao nhau mà không nối:
/// tắt, chỉ cùng loại (dây vượt dây, ống vượt ống), hoặc cả dây và ống.
/// </summary>
public sealed class NhayVuotCommand : CadCommandBase
{
    public const string CauHoi = "Nhảy vượt tại chỗ giao [0=Tắt/1=Cùng loại/2=Cả dây và ống] <{0}>:";

    public override string Name => "NHAYVUOT";

    public override void Start(CommandContext ctx)
    {
        // The invariant culture formats the current mode as a plain integer, which is the same
        // digit the user types back.
        Prompt = string.Format(CultureInfo.InvariantCulture, CauHoi, (int)ctx.Document.NhayVuot);
    }

    public override CommandResult OnText(string? text, CommandContext ctx)
    {
        var nhap = (text ?? "").Trim();
        if (nhap.Length == 0) return OnEnter(ctx);
        // Only exactly one character from '0' to '2' is accepted. Input such as "10" or "3" prints
        // a hint and returns Continue, so the command keeps waiting for valid input.
        if (nhap.Length != 1 || nhap[0] is < '0' or > '2') { ctx.Msg("Nhảy vượt: gõ 0, 1 hoặc 2."); return CommandResult.Continue; }

        var cu = ctx.Document.NhayVuot;
        // The digit's offset from '0' becomes the enum value; this relies on the enum's underlying
        // values matching the numbers shown in the prompt.
        var moi = (CheDoNhayVuot)(nhap[0] - '0');
        var doc = ctx.Document;
        doc.NhayVuot = moi;
        // The undo record captures both the old and the new mode. It is skipped when the user
        // re-enters the current mode, so no empty undo step is created; both closures redraw after
        // restoring a mode.
        if (moi != cu) ctx.Undo.Push(new LambdaUndo("NHAYVUOT",
            () => { doc.NhayVuot = cu; ctx.Redraw(); },
            () => { doc.NhayVuot = moi; ctx.Redraw(); }));

        ctx.Msg(moi switch
        {
            CheDoNhayVuot.Tat => "Nhảy vượt: tắt — tuyến giao nhau vẽ thẳng.",
            CheDoNhayVuot.CungLoai => "Nhảy vượt: bật cho dây vượt dây và ống vượt ống.",
            _ => "Nhảy vượt: bật cho dây vượt dây, ống vượt ống và dây vượt ống.",
        });
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Pressing Enter on an empty reply keeps the current mode and ends the command.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}
