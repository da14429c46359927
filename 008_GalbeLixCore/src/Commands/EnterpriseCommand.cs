/*
 * Records an ENTERPRISE path in DraftingSettings and reports it. Start shows the current value in
 * the prompt. Enter or blank text only reports. Any other text is normalized by
 * SaveAsCommand.NormalizePath and stored in EnterprisePath, and then Finish sets
 * EnterpriseLastRun, reports and redraws. No file is read, and the static helpers can be called
 * without running the command.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>ENTERPRISE</c> — đường dẫn file .cuix bổ sung (AutoCAD CUI).
/// Chỉ lưu đường dẫn; chưa nạp CUI runtime. Enter báo trạng thái.
/// </summary>
public sealed class EnterpriseCommand : CadCommandBase
{
    public override string Name => "ENTERPRISE";

    public override void Start(CommandContext ctx)
    {
        // An unset path resolves to empty text, which FormatPathDisplay shows as a placeholder in
        // the prompt.
        string rv = ResolvePath(ctx.Settings);
        Prompt = "ENTERPRISE path/filename <"
                 + FormatPathDisplay(rv) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        // Blank input takes the Enter route, so it reports and completes without touching
        // EnterprisePath.
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        return SetEnterprisePath(t, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ENTERPRISE: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo trạng thái ENTERPRISE hiện tại.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // EnsureDefaults replaces a null path with empty text before the status is built.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Nhớ ENTERPRISE + last-run; không mở .cuix.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // The last-run flag becomes true on every successful set; nothing in this class sets it
        // back to false.
        ctx.Settings.EnterpriseLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetEnterprisePath(string rawPath, CommandContext ctx)
    {
        string norm = NormalizePath(rawPath);
        // Input that normalizes to blank keeps the command waiting for another entry instead of
        // storing an empty path.
        if (string.IsNullOrWhiteSpace(norm))
        {
            ctx.Msg("ENTERPRISE: cần đường dẫn hoặc tên file.");
            return CommandResult.Continue;
        }
        ctx.Settings.EnterprisePath = norm;
        return Finish(ctx);
    }

    /// <summary>Giả lập AutoCAD: command ENTERPRISE → đường dẫn.</summary>
    public static CommandResult RunEnterprise(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunEnterprise(string rawPath, CommandContext ctx)
        => SetEnterprisePath(rawPath, ctx);

    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
        => (settings.EnterprisePath ?? "").Trim();

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only a null value is replaced; an existing value, even whitespace, is kept.
        settings.EnterprisePath ??= "";
    }

    public static string FormatPathDisplay(string path)
    {
        if (!string.IsNullOrEmpty(path)) return path;
        return "(trống)";
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        return "ENTERPRISE hiện tại: path=" + FormatPathDisplay(ResolvePath(settings))
               + ", lastRun=" + (settings.EnterpriseLastRun ? "true" : "false");
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return "ENTERPRISE = " + FormatPathDisplay(ResolvePath(settings)) + " (chưa tải .cuix).";
    }
}
