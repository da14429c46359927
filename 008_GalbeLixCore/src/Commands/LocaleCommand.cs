using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LOCALE — language locale stored in '<c>LocalePath</c>' (<c>string</c>).
/// Enter reports the current value. Prompt: LOCALE locale <c>&lt;path&gt;</c>:.
///
/// No geometry — user command only.
/// </summary>
public sealed class LocaleCommand : CadCommandBase
{
    public const string DefaultPath = "";

    public override string Name => "LOCALE";

    /// <summary>
    /// An empty locale is shown as the empty marker in the prompt.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        var cur = ResolvePath(ctx.Settings);
        Prompt = "LOCALE locale <" + FormatPathDisplay(cur) + ">:";

        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Bare Enter reports the current locale.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // A null text counts as empty and reports the current locale like a bare Enter.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        return SetLocalePath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LOCALE: đã hủy.");
        base.OnCancel(ctx);
    }

    // ── public helpers ───────────────────────────────────────────────────────

    /// <summary>Write current value to the message channel.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Mark Locale as ran and report.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.LocaleLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Stores the locale given in <paramref name="rawPath"/>.
    /// </summary>
    public static CommandResult SetLocalePath(string rawPath, CommandContext ctx)
    {
        // Unlike LISPPATH there is no clear token, so a locale, once set, can only be replaced,
        // never emptied from this prompt.
        var normalized = NormalizePath(rawPath);
        // Input that normalizes to whitespace is refused and the prompt stays open.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("LOCALE: cần mã locale.");
            return CommandResult.Continue;
        }
        ctx.Settings.LocalePath = normalized;
        return Finish(ctx);
    }

    /// <summary>Report the current path (no arg).</summary>
    public static CommandResult RunLocale(CommandContext ctx)
        => ReportCurrent(ctx);

    /// <summary>Headless run with an explicit path.</summary>
    public static CommandResult RunLocale(string rawPath, CommandContext ctx)
        => SetLocalePath(rawPath, ctx);

    /// <summary>
    /// A null argument becomes empty before the shared SaveAs normalizer sees it.
    /// </summary>
    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>Resolve the active path (empty when unset).</summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        // An unset or blank value resolves to DefaultPath, which is itself empty.
        var raw = (settings.LocalePath ?? "").Trim();
        return !string.IsNullOrEmpty(raw) ? raw : DefaultPath;
    }

    /// <summary>Replace a missing value with the default.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced; a whitespace-only stored value is kept and trimmed away when
        // read.
        settings.LocalePath ??= DefaultPath;
    }

    public static string FormatPathDisplay(string path) => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
    {
        var resolved = ResolvePath(settings);
        return "LOCALE hiện tại: path=" + FormatPathDisplay(resolved) + ", "
             + "lastRun=" + (settings.LocaleLastRun ? "true" : "false");
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var resolved = ResolvePath(settings);
        return "LOCALE = " + FormatPathDisplay(resolved) + ".";
    }
}
