/*
 * Reads and stores the block parameter size, an integer in DraftingSettings that must lie within
 * 1–255, with 12 as the fallback. Interactive input runs Start, then OnText or OnEnter, then
 * Finish, and the static RunBparametersize overloads give the CLI the same path. ResolveCount only
 * reads and substitutes the default for out-of-range values, while EnsureDefaults writes that
 * default back. Finish also raises the last-run flag that FormatStatus prints.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// **BPARAMETERSIZE**(**BLOCK** **P**ARAM**ETER** **S**ET**SIZE**) — kích thước mặc định của các block parameter **Size** (1–255).
public sealed class BparametersizeCommand : CadCommandBase
{
    /// Giá trị mặc định khi settings chưa có.
    public const int DefaultCount = 12;

    public const int MinCount = 1;
    public const int MaxCount = 255;

    public override string Name => "BPARAMETERSIZE";

    public override void Start(CommandContext ctx)
    {
        int n = ResolveCount(ctx.Settings);
        Prompt = $"BPARAMETERSIZE (block parameter size 1-255) <{n}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);
        // Text such as "300" parses but fails the range check. The command then stays open with
        // Continue for another reply.
        if (!TryParseCount(t, out int count))
        {
            ctx.Msg("BPARAMETERSIZE: block parameter size phải là số nguyên từ 1 đến 255.");
            return CommandResult.Continue;
        }

        ctx.Settings.BparametersizeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("BPARAMETERSIZE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // A stored 0 or 256 is rewritten to 12 before the status line is built.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Only Finish sets the last-run flag; a plain Enter report leaves it unchanged.
        ctx.Settings.BparametersizeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// Chạy từ lệnh CLI với giá trị hiện tại.
    public static CommandResult RunBparametersize(CommandContext ctx)
    {
        // Resolving first means an invalid stored value is replaced by 12 and then recorded as if
        // it had been typed.
        return RunBparametersize(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunBparametersize(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("BPARAMETERSIZE: block parameter size phải là số nguyên từ 1 đến 255.");
            // This returns Continue, like OnText, so an interactive caller keeps prompting instead
            // of ending the command.
            return CommandResult.Continue;
        }

        ctx.Settings.BparametersizeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.BparametersizeCount))
            settings.BparametersizeCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.BparametersizeCount))
            return DefaultCount;
        return settings.BparametersizeCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        string t = input.Trim();
        // Invariant culture is tried first and the current culture only as a fallback.
        // NumberStyles.Integer accepts surrounding spaces and a leading sign, so "-5" parses and
        // is then rejected by the range test.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// The resolved value is shown, not the raw one, so an invalid stored value appears as 12 even
    /// before EnsureDefaults repairs it.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"BPARAMETERSIZE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.BparametersizeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"BPARAMETERSIZE = {ResolveCount(settings)}.";
}
