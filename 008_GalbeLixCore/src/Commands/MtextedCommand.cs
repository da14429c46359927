/*
 * Holds a free-text path for an external MTEXT editor in DraftingSettings.MtextedPath. Non-blank
 * input goes through SetMtextedPath, which normalizes it with SaveAsCommand.NormalizePath and
 * rejects a blank result with Continue. Otherwise it stores the path and runs Finish. Blank input
 * or Enter only reports the current path. No code here starts the editor: Finish just marks
 * MtextedLastRun, prints the value and redraws.
 */
using System;

namespace GalbeLix.Core.Commands;

/// <summary>
/// v3.44 — Đường dẫn trình soạn chữ MTEXT external.
///
/// `MTEXTED [path]`
///  - no arg → report current path.
///  - single arg → set path.
/// TEXT type. Default "" empty. Editor chưa được khởi chạy.
/// </summary>
public sealed class MtextedCommand : CadCommandBase
{
    public override string Name => "MTEXTED";

    public override void Start(CommandContext ctx)
    {
        var currentPath = ResolvePath(ctx.Settings);
        Prompt = $"MTEXTED editor path <{FormatPathDisplay(currentPath)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            // Blank input cannot clear the path; it only reports the current value.
            return OnEnter(ctx);
        }

        return SetMtextedPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MTEXTED: đã hủy.");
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
        ctx.Settings.MtextedLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetMtextedPath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // A result that is empty or whitespace after normalization keeps the prompt open instead
        // of storing an empty path.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("MTEXTED: cần đường dẫn trình soạn MTEXT.");
            return CommandResult.Continue;
        }

        ctx.Settings.MtextedPath = normalized;
        return Finish(ctx);
    }

    public static CommandResult RunMtexted(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunMtexted(string rawPath, CommandContext ctx)
    {
        return SetMtextedPath(rawPath, ctx);
    }

    public static string NormalizePath(string raw)
    {
        // Null becomes an empty string before delegating, so the shared normalizer never receives
        // null from this method.
        return SaveAsCommand.NormalizePath(raw ?? "");
    }

    public static string ResolvePath(Drafting.DraftingSettings settings)
    {
        // Read-only view: null becomes empty and surrounding whitespace is dropped, while the
        // stored value stays unchanged.
        return (settings.MtextedPath ?? "").Trim();
    }

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        // Only null is replaced; a whitespace-only value stays as stored and is trimmed by
        // ResolvePath when shown.
        settings.MtextedPath ??= "";
    }

    public static string FormatPathDisplay(string path)
    {
        // An empty path is shown as the placeholder text rather than as a blank.
        return string.IsNullOrEmpty(path) ? "(trống)" : path;
    }

    public static string FormatStatus(Drafting.DraftingSettings settings)
    {
        var path = ResolvePath(settings);
        return $"MTEXTED hiện tại: path={FormatPathDisplay(path)}, lastRun={(settings.MtextedLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(Drafting.DraftingSettings settings)
    {
        var path = ResolvePath(settings);
        return $"MTEXTED = {FormatPathDisplay(path)} (chưa khởi chạy editor).";
    }
}
