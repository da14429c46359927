using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LOCALEROOT — local root path stored in '<c>LocalerootPath</c>' (<c>string</c>) with default '<c>""</c>'.
/// Enter reports the current value. Prompt: LOCALEROOT local root <c>&lt;path&gt;</c>:.
///
/// No geometry — user command only.
/// </summary>
public sealed class LocalerootCommand : CadCommandBase
{
    public const string DefaultPath = "";

    public override string Name => "LOCALEROOT";

    /// <summary>
    /// An empty root is shown as the empty marker in the prompt.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        var cur = ResolvePath(ctx.Settings);
        Prompt = "LOCALEROOT local root <" + FormatPathDisplay(cur) + ">:";

        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Bare Enter reports the current path.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // A null text counts as empty and reports the current path like a bare Enter.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        return SetLocalerootPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LOCALEROOT: đã hủy.");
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

    /// <summary>Mark Localeroot as ran and report.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.LocalerootLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Stores the path given in <paramref name="rawPath"/>.
    /// </summary>
    public static CommandResult SetLocalerootPath(string rawPath, CommandContext ctx)
    {
        // There is no clear token here, so a non-empty root can only be replaced from this prompt,
        // never emptied.
        var normalized = NormalizePath(rawPath);
        // Input that normalizes to whitespace is refused and the prompt stays open.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("LOCALEROOT: cần đường dẫn local root.");
            return CommandResult.Continue;
        }
        ctx.Settings.LocalerootPath = normalized;
        return Finish(ctx);
    }

    /// <summary>Report the current path (no arg).</summary>
    public static CommandResult RunLocaleroot(CommandContext ctx)
        => ReportCurrent(ctx);

    /// <summary>Headless run with an explicit path.</summary>
    public static CommandResult RunLocaleroot(string rawPath, CommandContext ctx)
        => SetLocalerootPath(rawPath, ctx);

    /// <summary>
    /// A null argument becomes empty before the shared SaveAs normalizer sees it.
    /// </summary>
    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>Resolve the active path (empty when unset).</summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        // An unset or blank value resolves to DefaultPath, which is empty.
        var raw = (settings.LocalerootPath ?? "").Trim();
        return !string.IsNullOrEmpty(raw) ? raw : DefaultPath;
    }

    /// <summary>Replace a missing path with the default.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced; whitespace in the stored value stays until trimmed on read.
        settings.LocalerootPath ??= DefaultPath;
    }

    public static string FormatPathDisplay(string path) => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
    {
        var resolved = ResolvePath(settings);
        return "LOCALEROOT hiện tại: path=" + FormatPathDisplay(resolved) + ", "
             + "lastRun=" + (settings.LocalerootLastRun ? "true" : "false");
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var resolved = ResolvePath(settings);
        return "LOCALEROOT = " + FormatPathDisplay(resolved) + ".";
    }
}
