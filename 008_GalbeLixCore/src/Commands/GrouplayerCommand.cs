/*
 * Keeps one free-text setting, the group layer, in the drafting settings. Before storing, the
 * value passes through the same normalization SAVEAS uses. Typed text and the one-argument
 * RunGrouplayer both go to SetGrouplayerPath, which stores, clears or rejects the value. When it
 * stores or clears, it calls Finish to set the lastRun flag, print the value and redraw. Blank
 * input and the no-argument RunGrouplayer only report the current value.
 */
using System;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>GROUPLAYER — string setting for the group layer.</summary>
public sealed class GrouplayerCommand : CadCommandBase
{
    public override string Name => "GROUPLAYER";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        // An empty stored value is shown as a placeholder word instead of empty angle brackets.
        Prompt = $"GROUPLAYER (group layer) <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
        {
            // Empty input never reaches SetGrouplayerPath, so it reports the value rather than
            // rejecting it.
            return OnEnter(ctx);
        }

        return SetGrouplayerPath(input, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GROUPLAYER: đã hủy.");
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
        ctx.Settings.GrouplayerLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Normalize path and store / clear. Use "." for empty.</summary>
    public static CommandResult SetGrouplayerPath(string? rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // A single dot, checked after normalization, clears the setting to an empty string.
        if (normalized == ".")
        {
            ctx.Settings.GrouplayerPath = "";
            return Finish(ctx);
        }

        // Input that normalizes to nothing or whitespace is rejected, and the prompt stays open.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("GROUPLAYER: cần giá trị đường dẫn / tên (hoặc . để xóa).");
            return CommandResult.Continue;
        }

        ctx.Settings.GrouplayerPath = normalized;
        return Finish(ctx);
    }

    /// <summary>Submit with no extra value — show current.</summary>
    public static CommandResult RunGrouplayer(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public static CommandResult RunGrouplayer(string? rawPath, CommandContext ctx)
    {
        return SetGrouplayerPath(rawPath, ctx);
    }

    /// <summary>Reuse SAVEAS path normalization.</summary>
    public static string NormalizePath(string? raw)
    {
        return SaveAsCommand.NormalizePath(raw ?? "");
    }

    public static string ResolvePath(DraftingSettings settings)
    {
        // Null reads as empty, and surrounding spaces are dropped for reading and display only;
        // the stored text itself is not changed here.
        var raw = (settings.GrouplayerPath ?? "").Trim();
        return raw;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only replaces null; any other string, including whitespace, is left as stored.
        settings.GrouplayerPath ??= "";
    }

    public static string FormatPathDisplay(string? path)
    {
        return string.IsNullOrEmpty(path) ? "(trống)" : path;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        return $"GROUPLAYER hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.GrouplayerLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"GROUPLAYER = {FormatPathDisplay(ResolvePath(settings))}.";
    }
}
