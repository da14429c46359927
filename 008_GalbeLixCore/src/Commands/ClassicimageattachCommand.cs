/*
 * Stores a single path or file name string in DraftingSettings.ClassicimageattachPath. Start shows
 * the trimmed stored path, or a placeholder when it is empty. Typed text is passed through
 * SaveAsCommand.NormalizePath and stored only if the result is not blank. Finish then sets
 * ClassicimageattachLastRun, prints the recorded path and redraws. Unlike the numeric settings,
 * the no-argument Run overload only reports the value and does not re-store it.
 */
using System;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// CLASSICIMAGEATTACH: classic image attach file path — legacy conversion stub.
/// </summary>
public sealed class ClassicimageattachCommand : CadCommandBase
{
    public override string Name => "CLASSICIMAGEATTACH";

    public override void Start(CommandContext ctx)
    {
        var value = ResolvePath(ctx.Settings);
        Prompt = $"CLASSICIMAGEATTACH path/filename <{FormatPathDisplay(value)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null becomes empty. Blank input reports the stored path and completes without changing
        // it.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        return SetClassicimageattachPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CLASSICIMAGEATTACH: đã hủy.");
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
        ctx.Settings.ClassicimageattachLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Validation happens after normalization, so input that normalizes to blank is refused with
    /// Continue and settings are untouched.
    /// </summary>
    public static CommandResult SetClassicimageattachPath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("CLASSICIMAGEATTACH: cần đường dẫn hoặc tên file.");
            return CommandResult.Continue;
        }

        // The normalized form is what gets stored, not the raw text.
        ctx.Settings.ClassicimageattachPath = normalized;
        return Finish(ctx);
    }

    public static CommandResult RunClassicimageattach(CommandContext ctx)
    {
        // Only reports the current path and completes. Nothing is written apart from
        // EnsureDefaults turning a null path into an empty one.
        return ReportCurrent(ctx);
    }

    public static CommandResult RunClassicimageattach(string rawPath, CommandContext ctx)
    {
        return SetClassicimageattachPath(rawPath, ctx);
    }

    public static string NormalizePath(string raw)
    {
        // Null is replaced with an empty string before it is handed to
        // SaveAsCommand.NormalizePath.
        return SaveAsCommand.NormalizePath(raw ?? "");
    }

    public static string ResolvePath(DraftingSettings settings)
    {
        // Null is read as empty, and surrounding spaces are removed for display and prompts. The
        // stored string itself is not trimmed here.
        return (settings.ClassicimageattachPath ?? "").Trim();
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Replaces only a null path with an empty one. Any other stored text, including
        // whitespace, is kept as it is.
        settings.ClassicimageattachPath ??= "";
    }

    public static string FormatPathDisplay(string path)
    {
        // Empty shows the placeholder text. A non-empty path is shown as it is.
        return string.IsNullOrEmpty(path) ? "(trống)" : path;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        var path = ResolvePath(settings);
        return $"CLASSICIMAGEATTACH hiện tại: path={FormatPathDisplay(path)}, lastRun={(settings.ClassicimageattachLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var path = ResolvePath(settings);
        return $"CLASSICIMAGEATTACH = {FormatPathDisplay(path)} (chưa gắn ảnh classic).";
    }
}
