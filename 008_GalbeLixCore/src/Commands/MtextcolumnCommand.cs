/*
 * Stores the MTEXT default column mode, an integer 0, 1 or 2, in
 * DraftingSettings.MtextcolumnEnabled. Typed input flows from OnText through TryParseInput to
 * Finish, while a blank line or Enter goes to ReportCurrent, which only prints the status.
 * ResolveEnabled falls back to DefaultEnabled when reading and leaves the stored value alone.
 * EnsureDefaults, run by Finish and ReportCurrent, rewrites an out-of-range stored mode to 2.
 * Finish also sets MtextcolumnLastRun and requests a redraw.
 */
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// v3.47 — Chế độ cột mặc định (cột động) cho MTEXT:
/// `MTEXTCOLUMN` (mtextcolumn) — default 2. Mode:
/// 0 = không cột / 1 = cột động cao tự động / 2 = cột động cao tự đặt.
/// INTEGER 0..2. **Mặc định = 2** cột động cao tự đặt.
/// </summary>
public sealed class MtextcolumnCommand : CadCommandBase
{
    /// <summary>
    /// Used as the fallback when reading and as the value written back when the stored mode is
    /// outside 0..2.
    /// </summary>
    public const int DefaultEnabled = 2;

    public override string Name => "MTEXTCOLUMN";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveEnabled(ctx.Settings);
        Prompt =
            $"MTEXTCOLUMN (0=không cột, 1=cột động cao tự động, 2=cột động cao tự đặt) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty, so a null entry reports the current mode just as Enter
        // does.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return OnEnter(ctx);
        }

        // TryParseInput already rejects values outside 0..2. Either failure, such as "3" or "two",
        // returns Continue so the user can type again.
        if (!TryParseInput(trimmed, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("MTEXTCOLUMN: dùng 0 (không cột), 1 (cao tự động) hoặc 2 (cao tự đặt).");
            return CommandResult.Continue;
        }

        ctx.Settings.MtextcolumnEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MTEXTCOLUMN: đã hủy.");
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
        ctx.Settings.MtextcolumnLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunMtextcolumn(CommandContext ctx)
    {
        // Re-applies the resolved mode: a stored 5 resolves to 2, which is then written and
        // recorded through Finish.
        return RunMtextcolumn(ResolveEnabled(ctx.Settings), ctx);
    }

    public static CommandResult RunMtextcolumn(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("MTEXTCOLUMN: dùng 0 (không cột), 1 (cao tự động) hoặc 2 (cao tự đặt).");
            return CommandResult.Continue;
        }

        ctx.Settings.MtextcolumnEnabled = enabled;
        return Finish(ctx);
    }

    /// <summary>
    /// Mutates settings, whereas ResolveEnabled only substitutes the default when reading.
    /// </summary>
    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.MtextcolumnEnabled))
        {
            settings.MtextcolumnEnabled = DefaultEnabled;
        }
    }

    public static int ResolveEnabled(Drafting.DraftingSettings settings)
    {
        return IsValidEnabled(settings.MtextcolumnEnabled)
            ? settings.MtextcolumnEnabled
            : DefaultEnabled;
    }

    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var t = input.Trim();
        // The invariant culture is tried first, and the current culture is a second chance for its
        // own sign symbols. If both fail, false is returned.
        var parsed = int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
                     || int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled);
        return parsed && IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1 or 2;

    /// <summary>
    /// Values outside 0..2 would print as the bare number, but every caller here passes a value
    /// already resolved into range.
    /// </summary>
    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (không cột)",
        1 => "1 (cột động, cao tự động)",
        2 => "2 (cột động, cao tự đặt)",
        _ => enabled.ToString(CultureInfo.InvariantCulture),
    };

    public static string FormatStatus(Drafting.DraftingSettings settings)
    {
        var enabled = ResolveEnabled(settings);
        return $"MTEXTCOLUMN hiện tại: {FormatEnabled(enabled)}, lastRun={(settings.MtextcolumnLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(Drafting.DraftingSettings settings)
    {
        var enabled = ResolveEnabled(settings);
        return $"MTEXTCOLUMN = {FormatEnabled(enabled)} (MTEXT dùng làm chế độ cột mặc định).";
    }
}
