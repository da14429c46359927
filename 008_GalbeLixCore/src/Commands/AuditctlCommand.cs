/*
 * Keeps the audit-log switch (0 or 1) in DraftingSettings.AuditctlCount and reports it; no log
 * file is written here. Start prompts with the current value. Enter or blank text only reports it.
 * Valid text stores the value and goes through Finish, which marks AuditctlLastRun and redraws.
 * Invalid text leaves the command open. Stored values outside 0–1 are read as DefaultCount by
 * ResolveCount, and EnsureDefaults writes that default back.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>AUDITCTL</c> – điều khiển nhật ký audit.
///
/// AutoCAD dùng AUDITCTL để bật/tắt file ghi chép bước AUDIT:
///   0 = AUDIT không ghi file .adt
///   1 = AUDIT có ghi file .adt
///
/// Lệnh này chỉ lưu thiết lập; chưa ghi file nhật ký.
/// </summary>
public sealed class AuditctlCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "AUDITCTL";

    public override void Start(CommandContext ctx)
    {
        int count = ResolveCount(ctx.Settings);
        // The default shown is the resolved value, so a stored out-of-range value appears as 0
        // even though it is not yet overwritten.
        Prompt = $"AUDITCTL (điều khiển nhật ký audit {MinCount}-{MaxCount}) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as blank and takes the Enter path.
        string input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        if (!TryParseCount(input, out int count))
        {
            ctx.Msg($"AUDITCTL: điều khiển nhật ký audit phải là số nguyên từ {MinCount} đến {MaxCount}.");
            // Continue keeps the prompt open so the user can retry.
            return CommandResult.Continue;
        }

        ctx.Settings.AuditctlCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("AUDITCTL: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Just viewing the value can change Settings, since an out-of-range stored value is reset
        // to 0 here; AuditctlLastRun is left untouched.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Set on every store, even when the value did not change.
        ctx.Settings.AuditctlLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunAuditctl(CommandContext ctx)
    {
        // Re-applies the resolved value, which is always valid, so this always reaches Finish.
        return RunAuditctl(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunAuditctl(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"AUDITCTL: điều khiển nhật ký audit phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.AuditctlCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AuditctlCount))
            settings.AuditctlCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        // Read-only counterpart of EnsureDefaults: a stored 5 returns 0 but stays 5 in settings.
        if (!IsValidCount(settings.AuditctlCount))
            return DefaultCount;
        return settings.AuditctlCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // Tries the invariant culture first, then the current one.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // Parsing alone is not enough: "7" parses, leaves count at 7, and still returns false.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        return count is >= MinCount and <= MaxCount;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        return $"AUDITCTL hiện tại: count={ResolveCount(settings)}, lastRun={(settings.AuditctlLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"AUDITCTL = {ResolveCount(settings)}.";
    }
}
