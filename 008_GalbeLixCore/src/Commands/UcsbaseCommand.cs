using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// UCSBASE command (legacy <c>ucsbase.LSP</c>).
/// <para>
/// Upstream source: <c>com_ucsbase</c> / <c>ubase29</c>;
/// <c>(command "UCS" "P" name)</c> when set; preference key <c>ucs</c> default empty.
/// </para>
/// <para>
/// No argument → report the current named UCS base preference (C# report-only mode;
/// does not switch workspace UCS). With a named UCS string → set + save immediately.
/// String mode: no strict vocabulary check (mirrors SCHRIFT). No git UCS backup in C#.
/// </para>
/// </summary>
public sealed class UcsbaseCommand : CadCommandBase
{
    /// <summary>Upstream factory default (<c>ucs</c> empty).</summary>
    public const string DefaultPath = "";

    public override string Name => "UCSBASE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        Prompt = "UCSBASE named UCS base <" + FormatPathDisplay(current) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>Enter with empty buffer reports current (LSP behaviour).</summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        return SetUcsbasePath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("UCSBASE: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>LSP-equivalent: report current value without setting.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>LSP-equivalent Enter terminate (records <c>UcsbaseLastRun</c>).</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.UcsbaseLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Sets named UCS base path then finishes. Empty after normalize → warning, no overwrite.</summary>
    public static CommandResult SetUcsbasePath(string? rawPath, CommandContext ctx)
    {
        // The name goes through the same normalization as SaveAs paths, so the stored name may
        // differ from what was typed.
        var normalized = NormalizePath(rawPath);
        // Input made only of whitespace, or input that normalizes to empty, gives a warning and
        // keeps the command open. An empty value can never be saved this way, even though empty is
        // the default.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("UCSBASE: cần tên UCS base (named UCS).");
            return CommandResult.Continue;
        }

        ctx.Settings.UcsbasePath = normalized;
        return Finish(ctx);
    }

    /// <summary>LSP-equivalent run without prompt (report or first positional path).</summary>
    public static CommandResult RunUcsbase(CommandContext ctx)
        => ReportCurrent(ctx);

    public static CommandResult RunUcsbase(string? rawPath, CommandContext ctx)
        => SetUcsbasePath(rawPath, ctx);

    public static string NormalizePath(string? raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        // Null and whitespace-only stored values both read as the empty default. The stored value
        // itself is not changed.
        var current = (settings.UcsbasePath ?? "").Trim();
        return string.IsNullOrEmpty(current) ? DefaultPath : current;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced here. A whitespace-only stored path is left as it is and only
        // trimmed when displayed.
        settings.UcsbasePath ??= DefaultPath;
    }

    /// <summary>
    /// An empty path is shown as a placeholder so the prompt never reads "&lt;&gt;".
    /// </summary>
    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
        => "UCSBASE hiện tại: path="
           + FormatPathDisplay(ResolvePath(settings))
           + ", lastRun=" + (settings.UcsbaseLastRun ? "true" : "false");

    public static string FormatRecorded(DraftingSettings settings)
        => "UCSBASE = " + FormatPathDisplay(ResolvePath(settings)) + ".";
}
