/*
 * Stores the CONFIG value, 0 or 1, in DraftingSettings.ConfigEnabled from prompt input or from the
 * static RunConfig overloads, and reports it without opening any configuration dialog. OnText
 * parses through TryParseInput. Finish then repairs an invalid stored value to DefaultEnabled,
 * sets ConfigLastRun, prints the recorded value and redraws. ResolveEnabled reads with the same
 * fallback but never writes, so the prompt can show 0 while the setting still holds something
 * else.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>CONFIG — 0/1/ON/OFF; chỉ lưu giá trị dòng lệnh (không mở hộp thoại config).</summary>
public sealed class ConfigCommand : CadCommandBase
{
    /// <summary>Tắt config (mặc định).</summary>
    public const int DefaultEnabled = 0;

    public override string Name => "CONFIG";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveEnabled(ctx.Settings);
        Prompt = $"CONFIG (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var normalized = (text ?? "").Trim();
        if (string.IsNullOrEmpty(normalized))
            return OnEnter(ctx);

        // Any rejected input returns Continue and leaves ConfigEnabled untouched.
        if (!TryParseInput(normalized, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("CONFIG: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.ConfigEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CONFIG: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo trạng thái CONFIG hiện tại.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ConfigLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Dùng giá trị hiện tại trong <see cref="DraftingSettings.ConfigEnabled"/>.</summary>
    public static CommandResult RunConfig(CommandContext ctx) =>
        RunConfig(ResolveEnabled(ctx.Settings), ctx);

    /// <summary>Đặt CONFIG mới.</summary>
    public static CommandResult RunConfig(int enabled, CommandContext ctx)
    {
        // RunConfig(int) takes values from code rather than the parser, so it needs its own 0/1
        // check. RunConfig(ctx) passes the resolved value, which always passes it.
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("CONFIG: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.ConfigEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.ConfigEnabled))
            settings.ConfigEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.ConfigEnabled))
            return DefaultEnabled;
        return settings.ConfigEnabled;
    }

    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var trimmed = input.Trim();
        // Keywords are matched without regard to case, so "on", "On" and "ON" all give 1. The
        // plain digits are matched as exact strings before any numeric parsing.
        if (trimmed.Equals("ON", StringComparison.OrdinalIgnoreCase) || trimmed == "1")
        {
            enabled = 1;
            return true;
        }

        if (trimmed.Equals("OFF", StringComparison.OrdinalIgnoreCase) || trimmed == "0")
        {
            enabled = 0;
            return true;
        }

        // Remaining text goes through integer parsing in invariant and then current culture, so
        // forms like "+1" or "01" still map to 1, while "2" parses but fails the range check.
        return (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled) ||
            int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled)) &&
            IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    public static string FormatEnabled(int enabled) =>
        enabled switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => enabled.ToString(CultureInfo.InvariantCulture)
        };

    /// <summary>
    /// ResolveEnabled is evaluated twice, once for the number and once for the on/off word. Both
    /// calls use the same fallback, so a stored 5 prints as 0 (off).
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"CONFIG hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.ConfigLastRun ? "true" : "false")}";

    /// <summary>
    /// Only the value is echoed, with a note that no config dialog was opened.
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings) =>
        $"CONFIG = {ResolveEnabled(settings)} (chưa mở hộp thoại config).";
}
