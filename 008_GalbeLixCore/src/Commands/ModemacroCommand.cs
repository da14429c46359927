using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Manual-driven <c>MODEMACRO</c> command. Lưu chuỗi mode macro vào
/// <see cref="DraftingSettings.ModemacroPath"/>.
/// </summary>
public sealed class ModemacroCommand : CadCommandBase
{
    /// <summary>Default empty macro path.</summary>
    public const string DefaultPath = "";

    public override string Name => "MODEMACRO";

    public override void Start(CommandContext ctx)
    {
        var currentDisplay = ResolvePath(ctx.Settings);
        Prompt = "MODEMACRO mode macro <" + FormatPathDisplay(currentDisplay) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>Bare <c>MODEMACRO</c> Enter → current status report.</summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty and routed to the status report rather than to
        // SetModemacroPath.
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
        {
            return OnEnter(ctx);
        }

        return SetModemacroPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MODEMACRO: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Report of the current macro path.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Mark <see cref="DraftingSettings.ModemacroLastRun"/> true,
    /// print confirmation, Redraw.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ModemacroLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Sets the macro path after normalisation; a blank result is
    /// rejected with <see cref="CommandResult.Continue"/>.</summary>
    public static CommandResult SetModemacroPath(string? rawPath, CommandContext ctx)
    {
        // Validation happens after normalisation, so input that normalises to blank is rejected
        // even if the raw text was not.
        var s = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(s))
        {
            ctx.Msg("MODEMACRO: cần chuỗi mode macro.");
            // Continue keeps the prompt open and leaves the previous macro untouched.
            return CommandResult.Continue;
        }

        ctx.Settings.ModemacroPath = s;
        return Finish(ctx);
    }

    /// <summary>
    /// Static entry without argument: reports the current macro path.
    /// </summary>
    public static CommandResult RunModemacro(CommandContext ctx)
        => ReportCurrent(ctx);

    /// <summary>Static entry with explicit path.</summary>
    public static CommandResult RunModemacro(string? rawPath, CommandContext ctx)
        => SetModemacroPath(rawPath, ctx);

    /// <summary>Normalises via <see cref="SaveAsCommand.NormalizePath"/>;
    /// null is treated as an empty string.</summary>
    public static string NormalizePath(string? raw)
    {
        return SaveAsCommand.NormalizePath(raw ?? "");
    }

    /// <summary>Effective macro path (empty if unset).</summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        // Whitespace-only stored values resolve to the empty default, so they display as
        // "(trống)".
        var raw = (settings.ModemacroPath ?? "").Trim();
        return string.IsNullOrEmpty(raw) ? DefaultPath : raw;
    }

    /// <summary>Replaces a null macro path with the default.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced; an empty or whitespace string is kept as stored.
        settings.ModemacroPath ??= DefaultPath;
    }

    /// <summary>
    /// Display path for prompt / status. Trống →
    /// <c>"(trống)"</c>; otherwise the raw string itself.
    /// </summary>
    public static string FormatPathDisplay(string? path)
    {
        // Both null and empty display as the placeholder, so an unset macro and an empty macro
        // look the same to the user.
        return string.IsNullOrEmpty(path) ? "(trống)" : path!;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        return "MODEMACRO hiện tại: path=" + FormatPathDisplay(ResolvePath(settings)) + ", lastRun=" + (settings.ModemacroLastRun ? "true" : "false");
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return "MODEMACRO = " + FormatPathDisplay(ResolvePath(settings)) + ".";
    }
}
