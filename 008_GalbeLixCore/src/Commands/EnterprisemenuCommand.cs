/*
 * Records an ENTERPRISEMENU value in DraftingSettings. Start prompts with the current value, and
 * Enter or blank text reports it. Other text is normalized, stored and confirmed through Finish,
 * which sets EnterprisemenuLastRun and redraws. Unlike a plain path, the value falls back to "."
 * and typing "." resets it to that default. Nothing is loaded from the stored name.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>ENTERPRISEMENU</c> — AutoCAD command name for enterprise menu files used by CUI customization.
/// Chỉ lưu tên trong Drafting; chưa tải/giải nén menu thực tế.
/// <para>
/// Gõ <c>.</c> để trả về giá trị mặc định.
/// </para>
/// </summary>
public sealed class EnterprisemenuCommand : CadCommandBase
{
    /// <summary>
    /// DefaultPath and ClearToken hold the same text, so typing the clear token stores exactly the
    /// default.
    /// </summary>
    public const string DefaultPath = ".";
    public const string ClearToken = ".";

    public override string Name => "ENTERPRISEMENU";

    public override void Start(CommandContext ctx)
    {
        string rv = ResolvePath(ctx.Settings);
        Prompt = "ENTERPRISEMENU enterprise menu <"
                 + FormatPathDisplay(rv) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        return SetEnterprisemenuPath(t, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ENTERPRISEMENU: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo trạng thái ENTERPRISEMENU hiện tại.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Nhớ ENTERPRISEMENU + last-run; không tải menu thực tế.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // The last-run flag is set on every successful store, including a reset to the default.
        ctx.Settings.EnterprisemenuLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetEnterprisemenuPath(string rawPath, CommandContext ctx)
    {
        string norm = NormalizePath(rawPath);
        // The clear token is compared with the normalized text, before the blank check.
        if (norm == ClearToken)
        {
            ctx.Settings.EnterprisemenuPath = DefaultPath;
            return Finish(ctx);
        }

        // Blank text after normalization keeps the prompt open and shows a hint.
        if (string.IsNullOrWhiteSpace(norm))
        {
            ctx.Msg("ENTERPRISEMENU: cần tên enterprise menu (hoặc . dùng mặc định).");
            return CommandResult.Continue;
        }

        ctx.Settings.EnterprisemenuPath = norm;
        return Finish(ctx);
    }

    /// <summary>Giả lập AutoCAD: command ENTERPRISEMENU → path.</summary>
    public static CommandResult RunEnterprisemenu(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunEnterprisemenu(string rawPath, CommandContext ctx)
        => SetEnterprisemenuPath(rawPath, ctx);

    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Null, empty or whitespace settings resolve to ".", so FormatStatus and FormatRecorded never
    /// show the empty placeholder.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        string raw = (settings.EnterprisemenuPath ?? DefaultPath).Trim();
        if (!string.IsNullOrEmpty(raw)) return raw;
        return DefaultPath;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced. An empty or whitespace value is left for ResolvePath to map to
        // ".".
        settings.EnterprisemenuPath ??= DefaultPath;
    }

    public static string FormatPathDisplay(string path)
    {
        if (!string.IsNullOrEmpty(path)) return path;
        return "(trống)";
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        return "ENTERPRISEMENU hiện tại: path=" + FormatPathDisplay(ResolvePath(settings))
               + ", lastRun=" + (settings.EnterprisemenuLastRun ? "true" : "false");
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return "ENTERPRISEMENU = " + FormatPathDisplay(ResolvePath(settings)) + ".";
    }
}
