using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Command PUCSBASE. Records the default UCS in paper space — not applied to drawing geometry
/// yet. State machine: prompt → [Enter reports the current setting] / UCS name / '.'
/// to clear / Esc cancel.
/// </summary>
public sealed class PucsbaseCommand : CadCommandBase
{
    /// <summary>Default for PUCSBASE is empty (not set) — callers use when nothing is recorded.</summary>
    public const string DefaultPath = "";

    /// <summary>Input that clears the current value (<c>.</c>).</summary>
    public const string ClearToken = ".";

    /// <inheritdoc />
    public override string Name => "PUCSBASE";

    /// <inheritdoc />
    public override void Start(CommandContext ctx)
    {
        // An unset or blank value shows as "(trống)" in the prompt.
        var current = ResolvePath(ctx.Settings);
        Prompt = "PUCSBASE UCS name for paper space <" + FormatPathDisplay(current) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <inheritdoc />
    public override CommandResult OnEnter(CommandContext ctx) =>
        // Enter with no input → report current status.
        ReportCurrent(ctx);

    /// <inheritdoc />
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null input becomes empty so Enter and null both only report the current value.
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
        {
            return OnEnter(ctx);
        }

        return SetPucsbasePath(input, ctx);
    }

    /// <inheritdoc />
    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("PUCSBASE: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// Report the value currently set in console (no change to settings).
    /// </summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Record last run + message (value saved in settings already).
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.PucsbaseLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Write new value PUCSBASE (or clear when input is <c>.</c>).
    /// </summary>
    public static CommandResult SetPucsbasePath(string rawPath, CommandContext ctx)
    {
        // The clear check runs on the normalized value, so "." must survive SAVEAS normalization
        // to clear.
        var path = NormalizePath(rawPath);
        // Clearing stores the empty default and still counts as a run, setting LastRun.
        if (path == ClearToken)
        {
            ctx.Settings.PucsbasePath = DefaultPath;
            return Finish(ctx);
        }

        // Blank after normalization is rejected with a hint about the clear token instead of
        // storing empty.
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg($"PUCSBASE: cần tên UCS paper space (hoặc {ClearToken} để xóa).");
            return CommandResult.Continue;
        }

        // Any non-blank normalized name is stored; it is not checked against existing UCS names.
        ctx.Settings.PucsbasePath = path;
        return Finish(ctx);
    }

    /// <summary>
    /// Run PUCSBASE — report current value only (no prompt for a new UCS).
    /// </summary>
    public static CommandResult RunPucsbase(CommandContext ctx) =>
        ReportCurrent(ctx);

    /// <summary>
    /// Record PUCSBASE from an argument (host test seam).
    /// </summary>
    public static CommandResult RunPucsbase(string rawPath, CommandContext ctx) =>
        SetPucsbasePath(rawPath, ctx);

    /// <summary>
    /// Normalize UCS name from prompt (same rules as the SAVEAS path).
    /// </summary>
    public static string NormalizePath(string raw) =>
        SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Decode UCS name currently recorded for PUCSBASE.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        // Trimming here means a whitespace-only stored value reads as unset.
        var saved = (settings.PucsbasePath ?? "").Trim();
        return !string.IsNullOrEmpty(saved) ? saved : DefaultPath;
    }

    /// <summary>
    /// Keep PUCSBASE value non-null in settings (empty string = not set).
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced, so an explicit empty value stays as is.
        settings.PucsbasePath ??= DefaultPath;
    }

    /// <summary>
    /// Label for UCS from prompt &lt;&gt;.
    /// </summary>
    public static string FormatPathDisplay(string path) =>
        string.IsNullOrEmpty(path) ? "(trống)" : path;

    /// <summary>
    /// Current PUCSBASE status.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        "PUCSBASE hiện tại: path=" + FormatPathDisplay(ResolvePath(settings))
        + ", lastRun=" + (settings.PucsbaseLastRun ? "true" : "false");

    /// <summary>
    /// Message after recording PUCSBASE.
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings) =>
        "PUCSBASE = " + FormatPathDisplay(ResolvePath(settings)) + ".";
}
