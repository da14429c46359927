/*
 * Keeps one remembered block name or path in the shared drafting settings and reports it back.
 * Start shows the current value in the prompt and prints the status. Enter or empty input only
 * reports. Any other text goes through SetBeditnamePath: it normalizes the text, clears the value
 * on a lone ".", and rejects a blank result. On success it hands off to Finish, which marks the
 * run, prints the value and redraws. The static Run overloads give callers outside the prompt the
 * same report and set paths.
 */
using System;

namespace GalbeLix.Core.Commands;

/// <summary>
/// BEDITNAME — hiển thị / ghi nhớ tên block nào đang được mở để edit (in-place
/// block edit). Nhập "." để xóa giá trị đang ghi nhớ.
/// Prompt: `BEDITNAME (ten block dang edit) <...>:` (authoritative).
/// </summary>
public sealed class BeditnameCommand : CadCommandBase
{
    public override string Name => "BEDITNAME";

    public override void Start(CommandContext ctx)
    {
        // The prompt shows the trimmed stored value, or the "(trống)" placeholder when the value
        // is null or empty. Nothing is written back to settings at this point.
        var cur = ResolvePath(ctx.Settings);
        Prompt = "BEDITNAME (ten block dang edit) <" + FormatPathDisplay(cur) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty, so it takes the same report-only path as Enter.
        var t = (text ?? "").Trim();
        if (t.Length == 0) return OnEnter(ctx);
        return SetBeditnamePath(t, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("BEDITNAME: đã hủy.");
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
        ctx.Settings.BeditnameLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetBeditnamePath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // The dot test runs on the normalized text, so the value is cleared only when
        // NormalizePath leaves exactly ".". The cleared value is stored as an empty string, which
        // FormatPathDisplay shows as the placeholder.
        if (normalized == ".")
        {
            ctx.Settings.BeditnamePath = "";
            return Finish(ctx);
        }
        // Input that is blank after normalization returns Continue instead of Completed and leaves
        // the stored path unchanged.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("BEDITNAME: cần giá trị đường dẫn / tên (hoặc . để xóa).");
            return CommandResult.Continue;
        }
        ctx.Settings.BeditnamePath = normalized;
        return Finish(ctx);
    }

    /// <summary>
    /// This argument-less overload only reports. It does not set BeditnameLastRun, unlike the
    /// count-based commands, whose argument-less Run re-applies the current value.
    /// </summary>
    public static CommandResult RunBeditname(CommandContext ctx) => ReportCurrent(ctx);
    public static CommandResult RunBeditname(string rawPath, CommandContext ctx) => SetBeditnamePath(rawPath, ctx);

    public static string NormalizePath(string raw)
    {
        return SaveAsCommand.NormalizePath(raw ?? "");
    }

    public static string ResolvePath(Drafting.DraftingSettings settings)
    {
        return (settings.BeditnamePath ?? "").Trim();
    }

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        // Only a null value is replaced. A stored value made of spaces is kept here and is trimmed
        // away only when ResolvePath reads it.
        settings.BeditnamePath ??= "";
    }

    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(Drafting.DraftingSettings settings)
        => "BEDITNAME hiện tại: path="
           + FormatPathDisplay(ResolvePath(settings))
           + ", lastRun=" + (settings.BeditnameLastRun ? "true" : "false");

    public static string FormatRecorded(Drafting.DraftingSettings settings)
        => "BEDITNAME = " + FormatPathDisplay(ResolvePath(settings)) + ".";
}
