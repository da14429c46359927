using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LOCALROOTPREFIX — local root prefix stored in '<c>LocalrootprefixPath</c>' (<c>string</c>) with default '<c>""</c>'.
/// Enter reports the current value; "." clears it. Prompt: LOCALROOTPREFIX local root prefix <c>&lt;path&gt;</c>:.
///
/// No geometry — user command only.
/// </summary>
public sealed class LocalrootprefixCommand : CadCommandBase
{
    public const string DefaultPath = "";
    /// <summary>
    /// ClearToken is compared after normalization, so what counts as "." depends on the shared
    /// normalizer.
    /// </summary>
    public const string ClearToken = ".";

    public override string Name => "LOCALROOTPREFIX";

    /// <summary>
    /// An empty prefix is shown as the empty marker in the prompt.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        var cur = ResolvePath(ctx.Settings);
        Prompt = "LOCALROOTPREFIX local root prefix <" + FormatPathDisplay(cur) + ">:";

        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Bare Enter reports the current path.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // A null text counts as empty and reports the current prefix like a bare Enter.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        return SetLocalrootprefixPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LOCALROOTPREFIX: đã hủy.");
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

    /// <summary>Mark Localrootprefix as ran and report.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.LocalrootprefixLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Stores the path given in <paramref name="rawPath"/> ("." clears it).
    /// </summary>
    public static CommandResult SetLocalrootprefixPath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // The clear check must come before the whitespace check, or "." would be stored as a
        // literal prefix.
        if (normalized == ClearToken)
        {
            ctx.Settings.LocalrootprefixPath = "";
            return Finish(ctx);
        }
        // Input that normalizes to whitespace is refused and the prompt stays open.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("LOCALROOTPREFIX: cần đường dẫn local root prefix (hoặc . để xóa).");
            return CommandResult.Continue;
        }
        ctx.Settings.LocalrootprefixPath = normalized;
        return Finish(ctx);
    }

    /// <summary>Report the current path (no arg).</summary>
    public static CommandResult RunLocalrootprefix(CommandContext ctx)
        => ReportCurrent(ctx);

    /// <summary>Headless run with an explicit path.</summary>
    public static CommandResult RunLocalrootprefix(string rawPath, CommandContext ctx)
        => SetLocalrootprefixPath(rawPath, ctx);

    /// <summary>
    /// A null argument becomes empty before the shared SaveAs normalizer sees it.
    /// </summary>
    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>Resolve the active path (empty when unset).</summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        // An unset or blank value resolves to DefaultPath, which is empty.
        var raw = (settings.LocalrootprefixPath ?? "").Trim();
        return !string.IsNullOrEmpty(raw) ? raw : DefaultPath;
    }

    /// <summary>Replace a missing path with the default.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced; a whitespace-only stored value is kept and trimmed on read.
        settings.LocalrootprefixPath ??= DefaultPath;
    }

    public static string FormatPathDisplay(string path) => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
    {
        var resolved = ResolvePath(settings);
        return "LOCALROOTPREFIX hiện tại: path=" + FormatPathDisplay(resolved) + ", "
             + "lastRun=" + (settings.LocalrootprefixLastRun ? "true" : "false");
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var resolved = ResolvePath(settings);
        return "LOCALROOTPREFIX = " + FormatPathDisplay(resolved) + ".";
    }
}
