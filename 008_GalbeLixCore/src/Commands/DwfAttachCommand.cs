/*
 * Attaches a DWF or DWFx underlay entity to the document in three interactive steps: a file path,
 * an insertion point, then an optional scale and page. The path and insertion point wait in fields
 * until the last step. That step either parses typed options or, on Enter, uses scale 1 and no
 * page. Attach builds the entity: it re-validates its inputs and adds the entity with undo on the
 * current layer and level. It then reports whether the file was found after resolving relative
 * paths against the document's file path.
 */
using System.Globalization;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>DWFATTACH: gắn DWF/DWFx underlay.</summary>
public sealed class DwfAttachCommand : CadCommandBase
{
    private enum Step
    {
        Path,
        Insertion,
        Options,
    }

    private Step _step = Step.Path;
    /// <summary>
    /// _path is set once the path step passes, and the insertion step is entered only after that.
    /// </summary>
    private string? _path;
    private Vec2? _insertion;

    public override string Name => "DWFATTACH";

    public override void Start(CommandContext ctx)
    {
        _step = Step.Path;
        _path = null;
        _insertion = null;
        Prompt = "Đường dẫn file .dwf/.dwfx:";
        ctx.Msg("DWFATTACH — gắn DWF underlay (placeholder)");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Text counts only in the path and options steps; during the insertion step it is ignored,
        // because the point must be picked.
        if (_step == Step.Path)
            return CapturePath(ctx, text);

        if (_step == Step.Options && _path != null && _insertion != null)
            return FinishWithOptions(ctx, text, _path, _insertion.Value);

        return CommandResult.Continue;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Points arriving before a path is captured, or after the insertion point is set, are
        // ignored.
        if (_step != Step.Insertion || _path == null)
            return CommandResult.Continue;

        _insertion = point;
        _step = Step.Options;
        Prompt = "Tỷ lệ (Enter=1) hoặc scale,trang (vd. 2,3):";
        ctx.Msg("DWFATTACH: chọn tỷ lệ/trang hoặc Enter = 1.");
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_step == Step.Path)
        {
            ctx.Msg("DWFATTACH: cần đường dẫn file .dwf/.dwfx.");
            return CommandResult.Continue;
        }

        if (_step == Step.Insertion)
        {
            ctx.Msg("DWFATTACH: chọn điểm chèn.");
            return CommandResult.Continue;
        }

        // Enter at the options step attaches with scale 1 and no page.
        if (_step == Step.Options && _path != null && _insertion != null)
            return Attach(_path, _insertion.Value, 1.0, null, ctx);

        return CommandResult.Continue;
    }

    private CommandResult CapturePath(CommandContext ctx, string rawInput)
    {
        // Surrounding whitespace and double quotes are stripped, so a quoted path with spaces
        // keeps only its inner text.
        var path = rawInput.Trim().Trim('"');
        if (string.IsNullOrEmpty(path))
        {
            ctx.Msg("DWFATTACH: cần đường dẫn file .dwf/.dwfx.");
            return CommandResult.Continue;
        }

        if (!IsDwfPath(path))
        {
            ctx.Msg("DWFATTACH: file phải có đuôi .dwf hoặc .dwfx.");
            return CommandResult.Continue;
        }

        _path = path;
        _step = Step.Insertion;
        Prompt = "Điểm chèn:";
        // Only the file name is echoed; the full path stays in _path.
        ctx.Msg($"DWFATTACH: {Path.GetFileName(path)} — chọn điểm chèn.");
        return CommandResult.Continue;
    }

    private static CommandResult FinishWithOptions(CommandContext ctx, string text, string path, Vec2 insertion)
    {
        if (!TryParseScalePage(text, out var scale, out var page, out var error))
        {
            ctx.Msg(error);
            return CommandResult.Continue;
        }

        return Attach(path, insertion, scale, page, ctx);
    }

    /// <summary>
    /// Only the ending is checked, without regard to case, so .DWF passes; the file is neither
    /// opened nor checked for existence here.
    /// </summary>
    public static bool IsDwfPath(string path) =>
        path.EndsWith(".dwf", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".dwfx", StringComparison.OrdinalIgnoreCase);

    public static bool TryParseScalePage(
        string text,
        out double scale,
        out int? page,
        out string error)
    {
        scale = 1.0;
        page = null;
        error = "";

        var raw = text.Trim();
        if (string.IsNullOrEmpty(raw))
        {
            error = "DWFATTACH: nhập tỷ lệ hoặc Enter = 1.";
            return false;
        }

        // The text is split at the first comma: "2,3" gives scale 2 and page 3, "2" gives a null
        // page, and "2," fails on the empty page text. A decimal written with a comma, such as
        // "2,5", therefore reads as scale 2, page 5.
        var comma = raw.IndexOf(',');
        var scaleText = comma >= 0 ? raw.Substring(0, comma).Trim() : raw;
        var pageText = comma >= 0 ? raw.Substring(comma + 1).Trim() : null;

        if (!TryParsePositiveDouble(scaleText, out scale))
        {
            error = "DWFATTACH: tỷ lệ phải là số dương.";
            return false;
        }

        if (pageText == null)
            return true;

        if (string.IsNullOrEmpty(pageText))
        {
            error = "DWFATTACH: số trang phải là số nguyên ≥ 1.";
            return false;
        }

        // The page is parsed with int.TryParse defaults, and 0 or negative pages are rejected.
        if (!int.TryParse(pageText, out var pageNum) || pageNum < 1)
        {
            error = "DWFATTACH: số trang phải là số nguyên ≥ 1.";
            return false;
        }

        page = pageNum;
        return true;
    }

    private static bool TryParsePositiveDouble(string raw, out double value)
    {
        var trimmed = raw.Trim();
        // Invariant culture is tried first and NumberInput.TryParse is the fallback; both paths
        // require a result above zero, so "0" and "-1" fail.
        if (double.TryParse(
                trimmed,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value)
            && value > 0)
            return true;

        return NumberInput.TryParse(trimmed, out value) && value > 0;
    }

    public static CommandResult Attach(
        string pathInput,
        Vec2 insertion,
        double scale,
        int? page,
        CommandContext ctx)
    {
        // Path and scale are checked again because this public method can be called without the
        // interactive steps. Failures return Continue, so an interactive step stays open.
        var path = pathInput.Trim().Trim('"');
        if (string.IsNullOrEmpty(path))
        {
            ctx.Msg("DWFATTACH: cần đường dẫn file .dwf/.dwfx.");
            return CommandResult.Continue;
        }

        if (!IsDwfPath(path))
        {
            ctx.Msg("DWFATTACH: file phải có đuôi .dwf hoặc .dwfx.");
            return CommandResult.Continue;
        }

        if (scale <= 0)
        {
            ctx.Msg("DWFATTACH: tỷ lệ phải là số dương.");
            return CommandResult.Continue;
        }

        var projectDir = ctx.Document.FilePath;
        // The document's FilePath is passed as the base for resolving a relative path.
        var resolved = CadDwfUnderlay.ResolvePath(path, projectDir);
        // Whether the file exists only changes the message: the underlay is added either way.
        var fileExists = File.Exists(resolved);
        // The entity stores the path as entered, not the resolved path.
        ctx.AddWithUndo(new CadDwfUnderlay
        {
            Path = path,
            Insertion = insertion,
            Scale = scale,
            Page = page,
            LayerId = ctx.Document.CurrentLayerId,
            LevelId = ctx.Document.ActiveLevelId,
        }, "DWFATTACH");

        var pageSuffix = page.HasValue ? $", trang {page.Value}" : "";
        if (fileExists)
        {
            // When the resolved path differs from the entered one, ignoring case, the report shows
            // both paths.
            var report = string.Equals(path, resolved, StringComparison.OrdinalIgnoreCase)
                ? $"DWF gắn: {resolved} (tỷ lệ {scale}{pageSuffix})"
                : $"DWF gắn: {resolved} (tương đối: {path}, tỷ lệ {scale}{pageSuffix})";
            ctx.Msg(report);
        }
        else if (string.IsNullOrWhiteSpace(projectDir) && !Path.IsPathRooted(path))
        {
            ctx.Msg(
                $"DWFATTACH: không tìm thấy '{path}'. Lưu dự án trước để giải đường dẫn tương đối, hoặc dùng đường dẫn tuyệt đối.");
        }
        else
        {
            ctx.Msg(string.Equals(path, resolved, StringComparison.OrdinalIgnoreCase)
                ? $"DWFATTACH: không tìm thấy file '{resolved}'."
                : $"DWFATTACH: không tìm thấy file '{resolved}' (đường dẫn nhập: '{path}').");
        }

        return CommandResult.Completed;
    }
}
