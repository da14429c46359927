/*
 * Shows or sets the profile name held in DraftingSettings.CprofilePath. Start prints the current
 * status. Enter or blank text reports it and completes, while any other text is normalized and
 * stored by SetCprofilePath, which then marks CprofileLastRun true in Finish. The static helpers
 * can be called without running the command, and ResolvePath falls back to DefaultPath whenever
 * the stored name is null or only whitespace.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>CPROFILE: xem hoặc đặt tên profile hiện hành.</summary>
public sealed class CprofileCommand : CadCommandBase
{
    /// <summary>Tên profile dùng khi chưa đặt tên nào.</summary>
    public const string DefaultPath = "<<Unnamed Profile>>";

    public override string Name => "CPROFILE";

    public override void Start(CommandContext ctx)
    {
        string path = ResolvePath(ctx.Settings);
        Prompt = "CPROFILE profile name <" + FormatPathDisplay(path) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        return SetCprofilePath(raw, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CPROFILE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Reporting also writes DefaultPath into a null CprofilePath, so the settings change even
        // on a read.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Only a successful set reaches this line, so lastRun becomes true only after a name has
        // been recorded.
        ctx.Settings.CprofileLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Normalize path, ghi vào CprofilePath, lastRun=true. Trả về lỗi nếu rỗng.</summary>
    public static CommandResult SetCprofilePath(string rawPath, CommandContext ctx)
    {
        string path = NormalizePath(rawPath);
        // An empty or whitespace result after normalizing keeps the prompt open instead of storing
        // a blank name.
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("CPROFILE: cần tên profile.");
            return CommandResult.Continue;
        }

        ctx.Settings.CprofilePath = path;
        return Finish(ctx);
    }

    /// <summary>Đọc CPROFILE hiện tại.</summary>
    public static CommandResult RunCprofile(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>Ghi CPROFILE mới.</summary>
    public static CommandResult RunCprofile(string? rawPath, CommandContext ctx) =>
        SetCprofilePath(rawPath ?? "", ctx);

    /// <summary>Chuẩn hoá đường dẫn; dùng normalize chung, không cắt đuôi.</summary>
    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        // Example: null gives DefaultPath; '  ' trims to empty and also gives DefaultPath; ' A '
        // gives 'A'.
        string path = (settings.CprofilePath ?? DefaultPath).Trim();
        return string.IsNullOrEmpty(path) ? DefaultPath : path;
    }

    /// <summary>Đặt CprofilePath về tên mặc định nếu còn null.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Fills only null; an empty or whitespace value is left as it is, and ResolvePath covers
        // it when the name is read.
        settings.CprofilePath ??= DefaultPath;
    }

    /// <summary>Rỗng thì hiển thị "(trống)".</summary>
    public static string FormatPathDisplay(string path) =>
        string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings) =>
        "CPROFILE hiện tại: path=" + FormatPathDisplay(ResolvePath(settings))
        + ", lastRun=" + (settings.CprofileLastRun ? "true" : "false");

    public static string FormatRecorded(DraftingSettings settings) =>
        "CPROFILE = " + FormatPathDisplay(ResolvePath(settings)) + ".";
}
