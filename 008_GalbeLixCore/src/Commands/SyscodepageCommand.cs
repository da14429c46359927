/*
 * Stores a system codepage value as a free-form string in the shared drafting settings, reporting
 * it on Enter and replacing it when text is typed. Input is normalized through SaveAsCommand
 * before it is stored. Finish then marks the setting as run, echoes the value and redraws. No
 * input clears the value: an empty normalized result is rejected and the prompt stays open. Reads
 * go through ResolvePath, which trims the value and maps null or blank to the empty default, shown
 * as "(trống)".
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>SYSCODEPAGE — codepage hệ thống lưu trong Drafting/settings.</summary>
public sealed class SyscodepageCommand : CadCommandBase
{
    public const string DefaultPath = "";

    public override string Name => "SYSCODEPAGE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        Prompt = $"{Name} sys codepage <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);

        return SetSyscodepagePath(t, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg($"{Name}: đã hủy.");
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
        ctx.Settings.SyscodepageLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// The value is not checked against any list of codepages. Any non-blank normalized text is
    /// accepted and stored.
    /// </summary>
    public static CommandResult SetSyscodepagePath(string rawPath, CommandContext ctx)
    {
        var path = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("SYSCODEPAGE: cần mã codepage hệ thống.");
            return CommandResult.Continue;
        }

        ctx.Settings.SyscodepagePath = path;
        return Finish(ctx);
    }

    /// <summary>
    /// Without an argument this only reports and never changes the setting.
    /// </summary>
    public static CommandResult RunSyscodepage(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunSyscodepage(string rawPath, CommandContext ctx) => SetSyscodepagePath(rawPath, ctx);

    /// <summary>Chuẩn hóa giá trị — dùng lại SaveAs.</summary>
    public static string NormalizePath(string? raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>Giá trị hiệu lực — đã trim; trống thì dùng mặc định.</summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        var path = (settings.SyscodepagePath ?? "").Trim();
        if (!string.IsNullOrEmpty(path))
            return path;
        return DefaultPath;
    }

    /// <summary>
    /// Only a null value is replaced. Blank strings stay stored and are treated as empty when read.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.SyscodepagePath ??= DefaultPath;
    }

    public static string FormatPathDisplay(string path) => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
    {
        var path = ResolvePath(settings);
        return $"SYSCODEPAGE hiện tại: path={FormatPathDisplay(path)}, lastRun={(settings.SyscodepageLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var path = ResolvePath(settings);
        return $"SYSCODEPAGE = {FormatPathDisplay(path)}.";
    }
}
