/*
 * Keeps the NOMUTT value as 0 or 1 in the shared DraftingSettings. Typed text is trimmed, parsed
 * and range-checked, then written to NomuttCount before Finish sets NomuttLastRun, prints the
 * recorded value and redraws. An empty Enter only prints the status and does not set
 * NomuttLastRun. ResolveCount shows DefaultCount in place of any out-of-range stored value, and
 * EnsureDefaults stores that default before each report or finish.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>NOMUTT</c> — nomutt. Enter rong: bao hien trang. Gia tri evrofen
/// 0-1: ghi '<see cref="DraftingSettings.NomuttCount"/>' va '<see cref="DraftingSettings.NomuttLastRun"/>'.
/// </summary>
public sealed class NomuttCommand : CadCommandBase
{
    public override string Name => "NOMUTT";

    /// <summary>
    /// Used for any stored value outside 0..1, so a stored 3 resolves to 0.
    /// </summary>
    public const int DefaultCount = 0;

    /// <summary>Gia tri nomutt toi thieu hop le.</summary>
    public const int MinCount = 0;

    /// <summary>Gia tri nomutt toi da hop le.</summary>
    public const int MaxCount = 1;

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        // The bracketed default comes from ResolveCount; the stored value is not repaired until a
        // report or finish.
        Prompt = $"NOMUTT (chặn muttering thông báo 0=bình thường 1=tắt) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed)) return OnEnter(ctx);
        // Bad text or an out-of-range number returns Continue, so the user can retype and
        // NomuttCount stays as it was.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg("NOMUTT: chặn muttering phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.NomuttCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("NOMUTT: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Bao hien trang nomutt — khong doi '<see cref="DraftingSettings.NomuttLastRun"/>'.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        // Runs before LastRun is set, so a finished run never leaves an invalid count stored.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.NomuttLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Chay lai voi gia tri hien co, khong prompt.</summary>
    public static CommandResult RunNomutt(CommandContext ctx)
        => RunNomutt(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Rechecks the range because this overload takes any int directly; -1 returns Continue.
    /// </summary>
    public static CommandResult RunNomutt(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("NOMUTT: chặn muttering phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.NomuttCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.NomuttCount)) settings.NomuttCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.NomuttCount) ? settings.NomuttCount : DefaultCount;

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var trimmed = input.Trim();
        // Tries invariant culture, then the current culture; with NumberStyles.Integer, "0" parses
        // but "0.5" fails both attempts.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        // "4" parses successfully yet is rejected here, with count left holding 4.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"NOMUTT hiện tại: count={ResolveCount(settings)}, lastRun={(settings.NomuttLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"NOMUTT = {ResolveCount(settings)}.";
}
