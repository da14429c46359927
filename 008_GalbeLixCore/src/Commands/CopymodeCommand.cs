/*
 * Keeps a copy mode from 0 to 1 in the shared drafting settings and marks that the command has
 * run. The recorded message describes the mode for COPY: 0 repeats copies until Enter, and 1
 * copies once and then finishes. Start shows the effective mode in the prompt. Typed text is
 * parsed and stored before Finish records it, while Enter or blank text only reports. An invalid
 * stored value reads as DefaultCount through ResolveCount, and EnsureDefaults writes it back
 * before reporting or recording.
 */
namespace GalbeLix.Core.Commands;

using System.Globalization;
using GalbeLix.Core.Drafting;

/// <summary>COPYMODE — đặt chế độ chép của COPY.</summary>
public sealed class CopymodeCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "COPYMODE";

    public override void Start(CommandContext ctx)
    {
        var v = ResolveCount(ctx.Settings);
        Prompt = $"COPYMODE (chế độ copy {MinCount}-{MaxCount}) <{v}>:";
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

        // For example, "1" stores 1, while "2" or "x" prints the range message and keeps the
        // prompt open.
        if (!TryParseCount(raw, out var n))
        {
            ctx.Msg("COPYMODE: chế độ copy phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.CopymodeCount = n;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("COPYMODE: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Hiển thị chế độ COPYMODE hiện tại.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Ghi nhận lần chạy COPYMODE.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // Normalizing before LastRun is set means FormatRecorded always chooses its text from a
        // valid value.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.CopymodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Chạy COPYMODE với chế độ hiện tại.</summary>
    public static CommandResult RunCopymode(CommandContext ctx) => RunCopymode(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// An out-of-range count is rejected without changing the settings. A valid count is stored and
    /// then recorded through Finish, which also redraws.
    /// </summary>
    public static CommandResult RunCopymode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("COPYMODE: chế độ copy phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.CopymodeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.CopymodeCount))
        {
            settings.CopymodeCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.CopymodeCount))
        {
            return DefaultCount;
        }

        return settings.CopymodeCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var t = input.Trim();
        // The invariant culture is tried first and the current culture second. A parse that
        // succeeds but falls outside the range still returns false.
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
        return $"COPYMODE hiện tại: count={n}, lastRun={(settings.CopymodeLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var n = ResolveCount(settings);
        // ResolveCount maps any other stored value to 0, so only 0 or 1 reaches this point, and
        // the two branches cover every case.
        return n == 0
            ? "COPYMODE = 0 (COPY chép nhiều lần tới khi Enter)."
            : "COPYMODE = 1 (COPY chép một lần rồi xong).";
    }
}
