/*
 * Accepts and stores a default thickness without changing any geometry. OnText parses with
 * TryParseValue and hands the number to SetThickness, which stores it, sets ThicknessLastRun and
 * redraws. Enter or blank text only prints the status. Any finite value is accepted, including
 * zero and negatives.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// THICKNESS — đặt độ dày hiện hành.
///
/// <para>
/// Một số lưu trong <see cref="DraftingSettings.ThicknessValue"/>. ZalleTia dựng 2D thuần nên
/// giá trị này chưa dựng khối; nó chỉ được NHẬN và GHI NHỚ.
/// 0 = hình phẳng (mặc định).
/// </para>
/// </summary>
public sealed class ThicknessCommand : CadCommandBase
{
    public const double DefaultValue = 0d;

    public override string Name => "THICKNESS";

    public override void Start(CommandContext ctx)
    {
        Prompt = "THICKNESS độ dày mặc định <" + FormatNumber(ctx.Settings.ThicknessValue) + ">:";
        ExpectsNumericText = true;
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0) return OnEnter(ctx);

        if (!TryParseValue(trimmed, out double value)) {
            ctx.Msg("THICKNESS: độ dày phải là một số hữu hạn.");
            return CommandResult.Continue;
        }

        return SetThickness(value, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("THICKNESS: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult SetThickness(double value, CommandContext ctx)
    {
        // SetThickness is public and may get a value that never went through TryParseValue, so the
        // finiteness check is repeated here.
        if (!IsValidValue(value)) {
            ctx.Msg("THICKNESS: độ dày phải là một số hữu hạn.");
            return CommandResult.Continue;
        }

        // Both fields change together: the value, and the flag recording that the command has run.
        ctx.Settings.ThicknessValue = value;
        ctx.Settings.ThicknessLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static bool IsValidValue(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// Parsing uses the invariant culture only, so "1,5" is rejected. "NaN" and "Infinity" parse as
    /// doubles but fail IsValidValue, and "-3" is accepted.
    /// </summary>
    public static bool TryParseValue(string input, out double value)
        => double.TryParse((input ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
           IsValidValue(value);

    /// <summary>
    /// Shows up to four decimals without trailing zeros: 0.125 shows as 0.125 and 2.00001 as 2.
    /// </summary>
    public static string FormatNumber(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);

    public static string FormatStatus(DraftingSettings s)
        => "THICKNESS hiện tại: " + FormatNumber(s.ThicknessValue) +
           (s.ThicknessValue == 0 ? " (0 = hình phẳng)" : "") +
           " — ZalleTia vẽ 2D nên giá trị này chưa dựng khối; bề dày nhìn thấy được thì dùng PLINEWID hoặc bề dày nét.";

    public static string FormatRecorded(DraftingSettings s)
        => "THICKNESS: đã ghi nhận " + FormatNumber(s.ThicknessValue) + ".";
}
