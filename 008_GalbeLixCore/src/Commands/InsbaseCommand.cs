/*
 * Sets the INSBASE text value in DraftingSettings, storing the normalized string the user gives
 * and resetting it to "0.0000,0.0000,0.0000" when the reply is a single dot. OnText hands
 * non-empty input to SetInsbasePath. SetInsbasePath normalizes through
 * SaveAsCommand.NormalizePath, checks for the clear token and a blank result, writes the value and
 * calls Finish. No coordinate parsing happens in these methods. RunInsbase without an argument
 * only reports.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>Thiết lập INSBASE (insertion base mặc định). Start/Finish/Cancel pattern.</summary>
public sealed class InsbaseCommand : CadCommandBase
{
    public const string DefaultPath = "0.0000,0.0000,0.0000";
    public const string ClearToken = ".";

    public override string Name => "INSBASE";

    public override void Start(CommandContext ctx)
    {
        string current = ResolvePath(ctx.Settings);
        Prompt = $"INSBASE insertion base <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string normalized = (text ?? "").Trim();
        if (string.IsNullOrEmpty(normalized))
            return OnEnter(ctx);

        return SetInsbasePath(normalized, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("INSBASE: đã hủy.");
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
        ctx.Settings.InsbaseLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetInsbasePath(string rawPath, CommandContext ctx)
    {
        string normalized = NormalizePath(rawPath);
        // The token is compared after normalization, so NormalizePath must still return "." for
        // the reset to happen.
        if (normalized == ClearToken)
        {
            ctx.Settings.InsbasePath = DefaultPath;
            return Finish(ctx);
        }

        // A blank normalized result returns Continue with a hint that "." restores the default,
        // and settings stay unchanged.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("INSBASE: cần insertion base (hoặc . để mặc định).");
            return CommandResult.Continue;
        }

        ctx.Settings.InsbasePath = normalized;
        return Finish(ctx);
    }

    /// <summary>
    /// The no-argument overload reports instead of re-applying the value, so it neither sets
    /// InsbaseLastRun nor redraws.
    /// </summary>
    public static CommandResult RunInsbase(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunInsbase(string rawPath, CommandContext ctx) => SetInsbasePath(rawPath, ctx);

    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        // A null setting becomes the default before trimming, and a setting that trims to empty
        // also yields the default, so the result is never empty.
        string current = (settings.InsbasePath ?? DefaultPath).Trim();
        if (!string.IsNullOrEmpty(current))
            return current;
        return DefaultPath;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Whitespace-only values are replaced as well as null. A value with surrounding spaces is
        // kept untrimmed here, while ResolvePath shows it trimmed.
        settings.InsbasePath ??= DefaultPath;
        if (string.IsNullOrWhiteSpace(settings.InsbasePath))
            settings.InsbasePath = DefaultPath;
    }

    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
        => $"INSBASE hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.InsbaseLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"INSBASE = {FormatPathDisplay(ResolvePath(settings))}.";
}
