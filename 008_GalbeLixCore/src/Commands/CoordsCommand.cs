/*
 * Keeps the coordinate display mode, 0 to 2, in the shared drafting settings and marks that the
 * command has run; the prompt lists what each mode means. Start shows the effective mode as the
 * prompt default. Typed text is parsed, range-checked and stored before Finish records it, while
 * Enter or blank text only reports. The static Run and Finish helpers give callers outside the
 * prompt the same path. A stored value outside the range reads as DefaultCount: a stored 7
 * displays as 1 and is rewritten to 1 by EnsureDefaults.
 */
namespace GalbeLix.Core.Commands;

using System.Globalization;
using GalbeLix.Core.Drafting;

/// <summary>COORDS — đặt chế độ hiển thị tọa độ.</summary>
public sealed class CoordsCommand : CadCommandBase
{
    /// <summary>
    /// DefaultCount differs from MinCount here, so an invalid stored value falls back to 1, not 0.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 2;

    public override string Name => "COORDS";

    public override void Start(CommandContext ctx)
    {
        var v = ResolveCount(ctx.Settings);
        Prompt = $"COORDS (chế độ hiển thị tọa độ 0=tắt 1=tuyệt đối 2=tương đối/cực) <{v}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (raw.Length == 0)
        {
            return OnEnter(ctx);
        }

        // Input such as " 2 " is trimmed and accepted. "3" or "-1" parse but fail the range check
        // and keep the prompt open.
        if (!TryParseCount(raw, out var n))
        {
            ctx.Msg("COORDS: chế độ hiển thị tọa độ phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.CoordsCount = n;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("COORDS: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Hiển thị chế độ COORDS hiện tại.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Ghi nhận lần chạy COORDS.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.CoordsLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Chạy COORDS với chế độ hiện tại.</summary>
    public static CommandResult RunCoords(CommandContext ctx) => RunCoords(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// An out-of-range value is rejected without touching the settings. A valid value replaces the
    /// stored mode and goes through Finish, which sets LastRun and redraws.
    /// </summary>
    public static CommandResult RunCoords(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("COORDS: chế độ hiển thị tọa độ phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.CoordsCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.CoordsCount))
        {
            settings.CoordsCount = DefaultCount;
        }
    }

    /// <summary>
    /// This read has no side effects, unlike EnsureDefaults, so prompts and formatters can call it
    /// without changing the settings.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.CoordsCount))
        {
            return DefaultCount;
        }

        return settings.CoordsCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var t = input.Trim();
        // The invariant culture is tried before the current culture. If both fail, count is 0; if
        // parsing succeeds but the range check fails, count keeps the parsed value.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        var n = ResolveCount(settings);
        return $"COORDS hiện tại: count={n}, lastRun={(settings.CoordsLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings) =>
        $"COORDS = {ResolveCount(settings)}.";
}
