/*
 * Stores a two-state mode, 0 for bind and 1 for insert, in the shared drafting settings and
 * reports it with a text label. Prompt text is accepted as a digit or as one of the words BIND,
 * INSERT, ON or OFF, in any letter case, through TryParseInput. A valid value is written to
 * BindtypeEnabled and Finish sets the last-run flag, prints the value with its label and redraws.
 * Invalid text prints the allowed choices and returns Continue. Any stored value other than 0 or 1
 * is read as DefaultEnabled and reset to it by EnsureDefaults.
 */
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// BINDTYPE — phần mềm bổ sung: kiểu bind/insert mặc định. Không có prompt authoritative.
/// </summary>
public sealed class BindtypeCommand : CadCommandBase
{
    /// <summary>
    /// Both ResolveEnabled and EnsureDefaults fall back to this value for any stored number other
    /// than 0 or 1.
    /// </summary>
    public const int DefaultEnabled = 0; // 0=bind, 1=insert

    public override string Name => "BINDTYPE";

    public override void Start(CommandContext ctx)
    {
        int cur = ResolveEnabled(ctx.Settings);
        Prompt = $"BINDTYPE (0=bind, 1=insert, BIND/INSERT/ON/OFF) <{cur}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return OnEnter(ctx);
        // TryParseInput already refuses values other than 0 and 1, so the extra IsValidEnabled
        // test here never changes the outcome.
        if (!TryParseInput(t, out int n) || !IsValidEnabled(n))
        {
            ctx.Msg("BINDTYPE: dùng 0, 1, BIND, INSERT, ON, hoặc OFF.");
            return CommandResult.Continue;
        }
        ctx.Settings.BindtypeEnabled = n;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("BINDTYPE: đã hủy.");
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
        ctx.Settings.BindtypeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunBindtype(CommandContext ctx)
    {
        // Re-applies the resolved mode through the int overload. A stored 3 is replaced by 0, and
        // BindtypeLastRun is set.
        return RunBindtype(ResolveEnabled(ctx.Settings), ctx);
    }

    public static CommandResult RunBindtype(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("BINDTYPE: dùng 0, 1, BIND, INSERT, ON, hoặc OFF.");
            return CommandResult.Continue;
        }
        ctx.Settings.BindtypeEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.BindtypeEnabled))
            settings.BindtypeEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(Drafting.DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.BindtypeEnabled)) return DefaultEnabled;
        return settings.BindtypeEnabled;
    }

    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var s = input.Trim();
        // The keyword checks come first and ignore case. "insert", "On" and "1" all give 1.
        if (s.Equals("INSERT", StringComparison.OrdinalIgnoreCase)
            || s.Equals("ON", StringComparison.OrdinalIgnoreCase)
            || s == "1")
        {
            enabled = 1;
            return true;
        }
        // "bind", "OFF" and "0" give 0. ON maps to insert and OFF maps to bind.
        if (s.Equals("BIND", StringComparison.OrdinalIgnoreCase)
            || s.Equals("OFF", StringComparison.OrdinalIgnoreCase)
            || s == "0")
        {
            enabled = 0;
            return true;
        }
        // The numeric fallback accepts forms the exact "1" and "0" checks miss, such as "+1" or
        // "00". Other integers like 2 parse but fail IsValidEnabled and return false.
        if ((int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
             || int.TryParse(s, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
            && IsValidEnabled(enabled))
            return true;
        // Text that is neither a keyword nor a number also returns false. In that case enabled is
        // left at 0 by the failed parse.
        return false;
    }

    public static bool IsValidEnabled(int enabled)
    {
        return enabled == 0 || enabled == 1;
    }

    public static string FormatEnabled(int enabled)
    {
        // Labels 0 and 1. Any other value is printed as a plain invariant-culture number without a
        // label.
        return enabled switch
        {
            0 => "0 (bind)",
            1 => "1 (insert)",
            _ => enabled.ToString(CultureInfo.InvariantCulture)
        };
    }

    public static string FormatModeLabel(int enabled)
    {
        // Any value other than 1 is labelled "bind". The callers shown pass resolved values, so
        // only 0 or 1 arrives here.
        return enabled == 1 ? "insert" : "bind";
    }

    public static string FormatStatus(Drafting.DraftingSettings settings)
    {
        // ResolveEnabled is called once for the number and again for the label. Both read the same
        // setting, so they agree.
        return $"BINDTYPE hiện tại: enabled={ResolveEnabled(settings)} ({FormatModeLabel(ResolveEnabled(settings))}), lastRun={(settings.BindtypeLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(Drafting.DraftingSettings settings)
    {
        return $"BINDTYPE = {ResolveEnabled(settings)} ({FormatModeLabel(ResolveEnabled(settings))}).";
    }
}
