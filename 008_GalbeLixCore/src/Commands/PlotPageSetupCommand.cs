using GalbeLix.Core.Document;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// PLOTPAGESETUP — chọn page setup nào đang ÁP cho bản xuất.
///
/// Lệnh này sửa một trường: ProjectDocument.PageSetupOverrideName.
/// </summary>
public sealed class PlotPageSetupCommand : CadCommandBase
{
    /// <summary>
    /// The command name used in prompts and messages.
    /// </summary>
    public override string Name => "PLOTPAGESETUP";

    /// <summary>Hai kiểu ứng xử duy nhất có thể đặt cho bản xuất.</summary>
    public const string CurrentMode = "Current";
    public const string OverrideMode = "Override";

    /// <summary>Các kiểu hỗ trợ.</summary>
    public static IReadOnlyList<string> SupportedModes { get; } = new[] { CurrentMode, OverrideMode };

    /// <summary>Đã đổi sang Override — phép nhập kế tiếp phải là TÊN, không phải kiểu.</summary>
    private bool _awaitingName;

    public override void Start(CommandContext ctx)
    {
        // Each run begins at step 1 (choosing the mode) even if an earlier run stopped while
        // waiting for a name.
        _awaitingName = false;
        Prompt = "Page setup (C=Current / O=Override):";
        ctx.Msg(FormatStatus(ctx.Document));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // While waiting for a name, Enter does not fall back to Current. It re-prompts and keeps
        // the command open.
        if (_awaitingName)
        {
            ctx.Msg("PLOTPAGESETUP: nhập tên page setup để đè (L=liệt kê).");
            return CommandResult.Continue;
        }
        // Enter khi đang hiển thị trạng thái — không đổi gì.
        ctx.Msg(FormatStatus(ctx.Document));
        // Enter at step 1 completes without touching PageSetupOverrideName.
        return CommandResult.Completed;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        // Blank input takes the same path as Enter, including the step-2 re-prompt.
        if (trimmed.Length == 0) return OnEnter(ctx);

        // Bước 2: đã Override, đang chờ TÊN.
        if (_awaitingName)
        {
            // These list tokens are matched case-sensitively, so a saved setup named "l" can still
            // be chosen by name.
            if (trimmed is "?" or "L" or "LIST")
                return PageSetupCommand.List(ctx);
            // Anything else at step 2 is treated as a name. An unknown name is rejected and the
            // command keeps waiting.
            return ApplyOverride(ctx, trimmed);
        }

        // Bước 1: kiểu hiển thị.
        if (TryParseMode(trimmed, out var mode))
        {
            // TryParseMode only returns the two constants, so this check separates Current from
            // Override.
            if (string.Equals(mode, CurrentMode, StringComparison.OrdinalIgnoreCase))
                return UseCurrent(ctx);

            // Override needs at least one saved setup. With none, the command ends here instead of
            // waiting for a name it cannot accept.
            var names = ctx.Document.PageSetups.Names().ToList();
            if (names.Count == 0)
            {
                ctx.Msg("PLOTPAGESETUP: bản vẽ chưa có page setup nào để đè — chạy PAGESETUP trước.");
                ctx.Msg(FormatStatus(ctx.Document));
                return CommandResult.Completed;
            }
            // The flag is set only after the empty-list check, so a drawing without setups never
            // enters step 2.
            _awaitingName = true;
            // The prompt lists the names saved at this moment. It does not refresh if setups
            // change during the prompt.
            Prompt = $"Tên page setup đè ({string.Join(" / ", names)}):";
            return CommandResult.Continue;
        }

        // At step 1 a saved setup's name is accepted directly, skipping the Override step. Mode
        // words are checked first, so they take precedence over a setup with the same name.
        if (ctx.Document.PageSetups.TryGet(trimmed, out _))
            return ApplyOverride(ctx, trimmed);

        ctx.Msg("PLOTPAGESETUP: nhập Current, Override, hoặc tên một page setup đã lưu.");
        return CommandResult.Continue;
    }

    public override void OnCancel(CommandContext ctx)
    {
        // Reset here so the next Start or re-entry does not begin at step 2.
        _awaitingName = false;
        base.OnCancel(ctx);
    }

    /// <summary>Về ứng xử mặc định: bỏ tên đè.</summary>
    public static CommandResult UseCurrent(CommandContext ctx)
    {
        // Null, not empty, marks "no override"; ResolveMode treats both as Current.
        ctx.Document.PageSetupOverrideName = null;
        ctx.Msg(FormatStatus(ctx.Document));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Đè giấy bản vẽ bằng một page setup đã lưu. Tên lạ bị từ chối thay vì lưu.
    /// </summary>
    public static CommandResult ApplyOverride(CommandContext ctx, string name)
    {
        var resolved = (name ?? "").Trim();
        // The null check on the record guards against TryGet returning true with no record.
        if (!ctx.Document.PageSetups.TryGet(resolved, out var record) || record == null)
        {
            ctx.Msg($"PLOTPAGESETUP: không có page setup tên \"{resolved}\" (L=liệt kê).");
            return CommandResult.Continue;
        }
        // The stored name comes from the record, not from the user's text, so it matches the saved
        // setup's own spelling.
        ctx.Document.PageSetupOverrideName = record.Name;
        ctx.Msg(FormatStatus(ctx.Document));
        return CommandResult.Completed;
    }

    /// <summary>Chuẩn hóa đầu vào thành một trong các kiểu cố định.</summary>
    public static bool TryParseMode(string? input, out string mode)
    {
        // On failure mode is empty; the empty string is what signals "no match" below.
        mode = "";
        if (string.IsNullOrWhiteSpace(input)) return false;
        // Matching is case-insensitive after trimming, and a single letter is enough. For example,
        // "o" gives Override.
        mode = input.Trim().ToUpperInvariant() switch
        {
            "CURRENT" or "HIEN_HANH" or "HIENHANH" or "C" => CurrentMode,
            "OVERRIDE" or "DE" or "GHI_DE" or "GHIDE" or "O" => OverrideMode,
            _ => "",
        };
        return mode.Length > 0;
    }

    /// <summary>
    /// Kiểu ĐANG có hiệu lực. Tên đè trỏ tới page setup không còn trong bản vẽ thì
    /// trả về Current.
    /// </summary>
    public static string ResolveMode(ProjectDocument doc)
    {
        // Null, empty or whitespace all mean no override.
        if (string.IsNullOrWhiteSpace(doc.PageSetupOverrideName))
            return CurrentMode;
        // A stored name whose setup has since been removed reports as Current, even though the
        // stale name stays in the document.
        return doc.PageSetups.TryGet(doc.PageSetupOverrideName.Trim(), out _)
            ? OverrideMode
            : CurrentMode;
    }

    public static string FormatStatus(ProjectDocument doc)
    {
        var mode = ResolveMode(doc);
        // With no record at all, the status explains that the output will fit the drawing.
        var record = PlotPageGeometry.ResolveRecord(doc);
        if (record == null)
            return $"PLOTPAGESETUP: {mode} — bản vẽ chưa có page setup nào, bản xuất sẽ vừa khít bản vẽ.";

        // Mô tả từ chính giấy sẽ dùng để in lúc này, không phải từ record thô.
        var layout = PlotPageGeometry.Resolve(doc, PlotAreaGeometry.Resolve(doc).Rect);
        // When the page geometry cannot be resolved, the raw saved record is described instead.
        return layout is null
            ? $"PLOTPAGESETUP: {mode} — {PageSetupCommand.FormatRecord(record)}"
            : $"PLOTPAGESETUP: {mode} — {layout.Describe()}";
    }
}
