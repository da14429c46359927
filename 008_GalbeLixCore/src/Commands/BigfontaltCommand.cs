/*
 * Remembers a single big-font path string in the shared drafting settings and reports it back.
 * Start shows the current value, or a placeholder, in the prompt and prints the status. Enter or
 * empty text only reports. Other text is normalized by SetBigfontaltPath and, if not blank, stored
 * before Finish sets the last-run flag, prints the value and redraws. There is no input that
 * clears a stored path: blank results are rejected with a message and Continue.
 */
using System;

namespace GalbeLix.Core.Commands;

/// <summary>
/// BIGFONTALT — phần mềm bổ sung: ghi nhớ đường dẫn bigfont alt (chỉ ghi nhớ,
/// chưa có bộ chuyển mã).
/// Prompt: `BIGFONTALT big font alt <filename>:` (authoritative, có default `<...>`).
/// </summary>
public sealed class BigfontaltCommand : CadCommandBase
{
    /// <summary>
    /// The empty default displays as the "(trống)" placeholder through FormatPathDisplay.
    /// </summary>
    public const string DefaultPath = "";

    public override string Name => "BIGFONTALT";

    public override void Start(CommandContext ctx)
    {
        var cur = ResolvePath(ctx.Settings);
        Prompt = "BIGFONTALT big font alt <" + FormatPathDisplay(cur) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return OnEnter(ctx); // Enter => giữ nguyên (report)
        return SetBigfontaltPath(t, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("BIGFONTALT: đã hủy.");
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
        ctx.Settings.BigfontaltLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetBigfontaltPath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // The blank check runs after normalization, so text that NormalizePath reduces to
        // whitespace is rejected just like empty input. The previous path stays in place.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("BIGFONTALT: cần đường dẫn big font alt.");
            return CommandResult.Continue;
        }
        ctx.Settings.BigfontaltPath = normalized;
        return Finish(ctx);
    }

    /// <summary>API-first: không arg -> report; có arg -> set.</summary>
    public static CommandResult RunBigfontalt(CommandContext ctx) => ReportCurrent(ctx);
    /// <summary>
    /// This overload takes the same route as typed text, including normalization and the blank
    /// rejection.
    /// </summary>
    public static CommandResult RunBigfontalt(string rawPath, CommandContext ctx) => SetBigfontaltPath(rawPath, ctx);

    public static string NormalizePath(string raw)
    {
        // Null is replaced with an empty string before the shared normalizer is called, so that
        // normalizer never receives null from here.
        return SaveAsCommand.NormalizePath(raw ?? "");
    }

    public static string ResolvePath(Drafting.DraftingSettings settings)
    {
        // Returns the trimmed value. Null and all-space values both come back as an empty string.
        var p = (settings.BigfontaltPath ?? "").Trim();
        if (!string.IsNullOrEmpty(p)) return p;
        return "";
    }

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        // Only null is replaced. An all-space value is left stored and is trimmed on read.
        settings.BigfontaltPath ??= "";
    }

    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(Drafting.DraftingSettings settings)
        => "BIGFONTALT hiện tại: path="
           + FormatPathDisplay(ResolvePath(settings))
           + ", lastRun=" + (settings.BigfontaltLastRun ? "true" : "false");

    /// <summary>
    /// The recorded message always adds the same fixed suffix after the path, including when the
    /// placeholder is shown.
    /// </summary>
    public static string FormatRecorded(Drafting.DraftingSettings settings)
        => "BIGFONTALT = " + FormatPathDisplay(ResolvePath(settings)) + " (có nơi khác đọc).";
}
