/*
 * Reads and sets the gradient hatch ID or handle in DraftingSettings.HpgidCount as a non-negative
 * int, with 0 as the fallback. Start prompts with the resolved number and prints status. Enter
 * only reports, and typed text flows through TryParseCount and SetHpgid to Finish. Finish repairs
 * a negative stored number, sets HpgidLastRun, prints the number and calls Redraw. There is no
 * upper limit, so any value up to int.MaxValue is accepted.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class HpgidCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;

    public override string Name => "HPGID";

    public override void Start(CommandContext ctx)
    {
        int display = ResolveCount(ctx.Settings);
        Prompt = $"HPGID (ID/handle gradient hatch ≥ 0) <{display}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        // Blank or whitespace input reports the current number and completes without storing
        // anything.
        if (trimmed.Length == 0) return OnEnter(ctx);

        if (!TryParseCount(trimmed, out var parsed))
        {
            ctx.Msg("HPGID: ID/handle gradient hatch phải là số nguyên ≥ 0.");
            return CommandResult.Continue;
        }

        // Parsing has already enforced the range. SetHpgid repeats the check so that direct
        // callers get the same message.
        return SetHpgid(parsed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HPGID: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.HpgidLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetHpgid(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("HPGID: ID/handle gradient hatch phải là số nguyên ≥ 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.HpgidCount = count;
        return Finish(ctx);
    }

    public static CommandResult RunHpgid(CommandContext ctx)
        => RunHpgid(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunHpgid(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("HPGID: ID/handle gradient hatch phải là số nguyên ≥ 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.HpgidCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.HpgidCount))
            settings.HpgidCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.HpgidCount) ? settings.HpgidCount : DefaultCount;

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var t = input.Trim();
        // A number beyond int range, such as 3000000000, fails both parses and returns false
        // rather than wrapping.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count >= MinCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        // This setting has no label mapping, so the status and record lines print the bare
        // resolved number.
        return $"HPGID hiện tại: count={count}, lastRun={(settings.HpgidLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"HPGID = {count}.";
    }
}
