/*
 * Records a path or file name for a workspace save in DraftingSettings.WssavePath. Nothing is
 * written to disk here. Typed text goes to SetWssavePath, which normalizes it with SaveAsCommand's
 * rule. A blank result is rejected with Continue; any other result is stored, and Finish sets
 * WssaveLastRun, reports and redraws. Enter only reports, and the two RunWssave overloads give
 * other callers the same two paths.
 */
using System;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>WSSAVE — path/filename for workspace save (no dialog).</summary>
public sealed class WssaveCommand : CadCommandBase
{
    public override string Name => "WSSAVE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        Prompt = "WSSAVE path/filename <" + FormatPathDisplay(current) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0) return OnEnter(ctx);
        return SetWssavePath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("WSSAVE: đã hủy.");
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
        ctx.Settings.WssaveLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetWssavePath(string? rawPath, CommandContext ctx)
    {
        // If normalization leaves only whitespace, nothing is stored and the prompt stays open.
        var normalized = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("WSSAVE: cần đường dẫn hoặc tên file.");
            return CommandResult.Continue;
        }
        ctx.Settings.WssavePath = normalized;
        return Finish(ctx);
    }

    /// <summary>Reports the current path.</summary>
    public static CommandResult RunWssave(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>Same path normalization as SetWssavePath.</summary>
    public static CommandResult RunWssave(string? rawPath, CommandContext ctx) => SetWssavePath(rawPath, ctx);

    /// <summary>
    /// Null becomes "" before it reaches SaveAsCommand.NormalizePath.
    /// </summary>
    public static string NormalizePath(string? raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Reading trims the value and maps null to "" without changing the stored value.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings) => (settings.WssavePath ?? "").Trim();

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced; a stored whitespace-only path is kept as it is.
        settings.WssavePath ??= "";
    }

    /// <summary>
    /// An empty path is shown as the "(trống)" placeholder in the prompt and in messages.
    /// </summary>
    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
    {
        var path = FormatPathDisplay(ResolvePath(settings));
        var last = settings.WssaveLastRun ? "true" : "false";
        return "WSSAVE hiện tại: path=" + path + ", lastRun=" + last;
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var path = FormatPathDisplay(ResolvePath(settings));
        // The recorded message states that the workspace itself was not saved.
        return "WSSAVE = " + path + " (chưa lưu workspace).";
    }
}
