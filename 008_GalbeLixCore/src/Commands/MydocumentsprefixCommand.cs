/*
 * Keeps a folder path in DraftingSettings.MydocumentsprefixPath. Start shows the current path, or
 * a placeholder when it is empty, together with the status. Enter or blank text only reports.
 * Non-empty text is normalised through SaveAsCommand.NormalizePath and stored, then Finish sets
 * the LastRun flag, echoes the value and redraws. The static Run and Set methods give scripts and
 * tests the same paths without the prompt.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>MYDOCUMENTSPREFIX — persist My Documents folder path for Save/Open dialog defaults.</summary>
public sealed class MydocumentsprefixCommand : CadCommandBase
{
    /// <summary>Empty path until the user sets MYDOCUMENTSPREFIX.</summary>
    public const string DefaultPath = "";

    public override string Name => "MYDOCUMENTSPREFIX";

    public override void Start(CommandContext ctx)
    {
        // ResolvePath trims the stored value, so a null or whitespace setting is shown as the
        // empty default.
        var current = ResolvePath(ctx.Settings);
        Prompt = "MYDOCUMENTSPREFIX path/folder <" + FormatPathDisplay(current) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        // Blank text behaves exactly like Enter and reports without changing anything.
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        return SetMydocumentsprefixPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MYDOCUMENTSPREFIX: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Report current path — testable without UI prompt.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // EnsureDefaults only replaces null. ReportCurrent therefore never changes a path that is
        // already set, and it leaves LastRun as it is.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Complete after path update.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is set only on this path, after a successful set, and not by a report.
        ctx.Settings.MydocumentsprefixLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Set My Documents prefix path for Save/Open dialogs — testable.</summary>
    public static CommandResult SetMydocumentsprefixPath(string rawPath, CommandContext ctx)
    {
        var path = NormalizePath(rawPath);
        // The check runs on the normalised result. Input that is non-empty but normalises to blank
        // is refused, and the prompt stays open.
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("MYDOCUMENTSPREFIX: cần đường dẫn thư mục My Documents.");
            return CommandResult.Continue;
        }

        // The normalised form is what gets stored, not the raw text.
        ctx.Settings.MydocumentsprefixPath = path;
        return Finish(ctx);
    }

    /// <summary>Public path for scripting — shows current path.</summary>
    public static CommandResult RunMydocumentsprefix(CommandContext ctx) =>
        ReportCurrent(ctx);

    /// <summary>Public scripting entry — set My Documents prefix path.</summary>
    public static CommandResult RunMydocumentsprefix(string rawPath, CommandContext ctx) =>
        SetMydocumentsprefixPath(rawPath, ctx);

    /// <summary>
    /// Null is turned into an empty string before it is handed to the SaveAs normaliser.
    /// </summary>
    public static string NormalizePath(string raw) =>
        SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        var path = (settings.MydocumentsprefixPath ?? "").Trim();
        if (!string.IsNullOrEmpty(path))
            return path;

        return DefaultPath;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced. A whitespace value stays stored, though ResolvePath treats it as
        // empty.
        settings.MydocumentsprefixPath ??= DefaultPath;
    }

    /// <summary>
    /// An empty path is displayed as a placeholder so the prompt and messages never show blank
    /// brackets.
    /// </summary>
    public static string FormatPathDisplay(string path) =>
        string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
    {
        return $"MYDOCUMENTSPREFIX hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, " +
               $"lastRun={(settings.MydocumentsprefixLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"MYDOCUMENTSPREFIX = {FormatPathDisplay(ResolvePath(settings))}.";
    }
}
