/*
 * Keeps one free-text TRUSTEDDOMAINS value in DraftingSettings.TrusteddomainsPath. Typed input is
 * normalised by SaveAsCommand.NormalizePath and then either cleared (a lone ".") or stored, with
 * blank results rejected. Each successful change goes through Finish, which sets
 * TrusteddomainsLastRun, reports and redraws. Reading paths use ResolvePath, so a null setting
 * shows as "(trống)" rather than failing.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>TRUSTEDDOMAINS</c> — system variable holding a single path/name value (empty by default).
/// Empty input reports the current value; "." resets it to empty; otherwise the argument
/// (normalized via <see cref="SaveAsCommand.NormalizePath"/>) is stored.
/// Value persists in <see cref="DraftingSettings.TrusteddomainsPath"/>.
/// </summary>
public sealed class TrusteddomainsCommand : CadCommandBase
{
    public override string Name => "TRUSTEDDOMAINS";

    public override void Start(CommandContext ctx)
    {
        var path = ResolvePath(ctx.Settings);
        Prompt = $"TRUSTEDDOMAINS (trusteddomains) <{FormatPathDisplay(path)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var arg = (text ?? "").Trim();
        if (string.IsNullOrEmpty(arg)) return OnEnter(ctx);
        return SetTrusteddomainsPath(arg, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TRUSTEDDOMAINS: đã hủy.");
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
        ctx.Settings.TrusteddomainsLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetTrusteddomainsPath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // The "." check runs on the normalised text, so it fires only when NormalizePath yields a
        // lone dot for that input.
        if (normalized == ".")
        {
            ctx.Settings.TrusteddomainsPath = "";
            return Finish(ctx);
        }
        // A result that is empty or only whitespace after normalising is refused, and the command
        // stays open for another try.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("TRUSTEDDOMAINS: cần giá trị đường dẫn / tên (hoặc . để xóa).");
            return CommandResult.Continue;
        }
        ctx.Settings.TrusteddomainsPath = normalized;
        return Finish(ctx);
    }

    /// <summary>
    /// The no-argument overload only reports; it never changes the stored value.
    /// </summary>
    public static CommandResult RunTrusteddomains(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunTrusteddomains(string rawPath, CommandContext ctx)
        => SetTrusteddomainsPath(rawPath, ctx);

    /// <summary>Normalize the path through <see cref="SaveAsCommand.NormalizePath"/>.</summary>
    public static string NormalizePath(string? raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        // Trimming here means the prompt and status show the value without surrounding spaces,
        // even if it was stored with them.
        return (settings.TrusteddomainsPath ?? "").Trim();
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Replaces only null; an existing value, even a blank one, is left as it is.
        settings.TrusteddomainsPath ??= "";
    }

    /// <summary>
    /// Both null and empty show the placeholder, so a cleared value and an unset one look the same.
    /// </summary>
    public static string FormatPathDisplay(string? path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path!;

    public static string FormatStatus(DraftingSettings settings)
    {
        var path = ResolvePath(settings);
        return $"TRUSTEDDOMAINS hiện tại: path={FormatPathDisplay(path)}, lastRun={(settings.TrusteddomainsLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
        => $"TRUSTEDDOMAINS = {FormatPathDisplay(ResolvePath(settings))}.";
}
