using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Command PUBLISHTOWEB. Records the target path for publish on the web — the publishing itself
/// is not done yet. State machine: prompt → [Enter reports the current setting] / new path /
/// Esc cancel.
/// </summary>
public sealed class PublishtowebCommand : CadCommandBase
{
    /// <inheritdoc />
    public override string Name => "PUBLISHTOWEB";

    /// <inheritdoc />
    public override void Start(CommandContext ctx)
    {
        // Null or whitespace-only stored paths resolve to empty, which the prompt shows as the
        // "(trống)" label.
        var current = ResolvePath(ctx.Settings);
        Prompt = "PUBLISHTOWEB path <" + FormatPathDisplay(current) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <inheritdoc />
    public override CommandResult OnEnter(CommandContext ctx) =>
        // Enter with no path → report current path.
        ReportCurrent(ctx);

    /// <inheritdoc />
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null input is folded into the empty case so Enter and null both only report.
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
        {
            return OnEnter(ctx);
        }

        // The trimmed input is normalized again by the SAVEAS rules before it is stored.
        return SetPublishtowebPath(input, ctx);
    }

    /// <inheritdoc />
    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("PUBLISHTOWEB: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// Report current path on the console (does not change settings).
    /// </summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Record last run + message (path already valid in settings).
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // Keeps a null path as empty so status and display code never see null.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.PublishtowebLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Set PUBLISHTOWEB to a new path.
    /// </summary>
    public static CommandResult SetPublishtowebPath(string rawPath, CommandContext ctx)
    {
        // Shares the SAVEAS normalization, so any rule change there changes which paths are
        // accepted here.
        var path = NormalizePath(rawPath);
        // An input that normalizes to blank is rejected and the command stays open for another
        // try.
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("PUBLISHTOWEB: cần đường dẫn.");
            return CommandResult.Continue;
        }

        // Stores the normalized form, not the raw text the user typed.
        ctx.Settings.PublishtowebPath = path;
        return Finish(ctx);
    }

    /// <summary>
    /// Run PUBLISHTOWEB — report current path (no prompt to file).
    /// </summary>
    public static CommandResult RunPublishtoweb(CommandContext ctx) =>
        ReportCurrent(ctx);

    /// <summary>
    /// Run PUBLISHTOWEB with a path (for the host test seam).
    /// </summary>
    public static CommandResult RunPublishtoweb(string rawPath, CommandContext ctx) =>
        SetPublishtowebPath(rawPath, ctx);

    /// <summary>
    /// Check the PUBLISHTOWEB path (absolute path or file name) — shares rules with the SAVEAS path.
    /// </summary>
    public static string NormalizePath(string raw) =>
        SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Decode current path (empty if not recorded).
    /// </summary>
    public static string ResolvePath(DraftingSettings settings) =>
        (settings.PublishtowebPath ?? "").Trim();

    /// <summary>
    /// Keep PUBLISHTOWEB path non-null in settings (empty = nothing recorded).
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced; an existing whitespace path is kept and trimmed when read.
        settings.PublishtowebPath ??= "";
    }

    /// <summary>
    /// Display path for prompt/report (no path → parenthesized label).
    /// </summary>
    public static string FormatPathDisplay(string path) =>
        string.IsNullOrEmpty(path) ? "(trống)" : path;

    /// <summary>
    /// Current PUBLISHTOWEB status.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        "PUBLISHTOWEB hiện tại: path=" + FormatPathDisplay(ResolvePath(settings))
        + ", lastRun=" + (settings.PublishtowebLastRun ? "true" : "false");

    /// <summary>
    /// Message after recording path for future publish.
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings) =>
        "PUBLISHTOWEB = " + FormatPathDisplay(ResolvePath(settings)) + " (chưa publish web/DWF).";
}
