/*
 * Attaches a PDF underlay in three input steps: a file path, an insertion point, then an optional
 * "scale" or "scale,page" answer. CapturePath checks the .pdf suffix before asking for a point.
 * OnPoint stores the point and switches to the options prompt. The options answer is parsed by
 * TryParseScalePage, or Enter uses scale 1 with no page. Attach validates again, resolves the path
 * against the document's file path, and adds the entity with undo whether or not the file exists.
 * The message then reports whether the file was found and how the path was resolved.
 */
using System;
using System.Globalization;
using System.IO;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>PDFATTACH</c> — gắn PDF nền (<see cref="CadPdfUnderlay"/>).
/// </summary>
public sealed class PdfAttachCommand : CadCommandBase
{
    public override string Name => "PDFATTACH";

    private enum Step
    {
        Path,
        Insertion,
        Options
    }

    /// <summary>
    /// _path and _insertion are filled in step order. The Options step needs both of them.
    /// </summary>
    private Step _step = Step.Path;
    private string? _path;
    private Vec2? _insertion;

    public override void Start(CommandContext ctx)
    {
        _step = Step.Path;
        _path = null;
        _insertion = null;
        Prompt = "Đường dẫn file .pdf:";
        ctx.Msg("PDFATTACH — gắn PDF underlay (placeholder)");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        switch (_step)
        {
            case Step.Path:
                return CapturePath(ctx, text);

            case Step.Options:
                // This guard only fails if the fields and the step disagree. In that case the text
                // is ignored.
                if (_path != null && _insertion is { } pt0)
                    return FinishWithOptions(ctx, text, _path, pt0);
                break;
        }

        return CommandResult.Continue;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_step != Step.Insertion || _path == null)
            return CommandResult.Continue;

        _insertion = point;
        _step = Step.Options;
        // Set just before the options prompt, whose typed answer OnText passes to
        // FinishWithOptions.
        ExpectsFreeText = true;
        Prompt = "Tỷ lệ (Enter=1) hoặc scale,trang (vd. 2,3):";
        ctx.Msg("PDFATTACH: chọn tỷ lệ/trang hoặc Enter = 1.");
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_step)
        {
            case Step.Path:
                ctx.Msg("PDFATTACH: cần đường dẫn file .pdf.");
                return CommandResult.Continue;

            case Step.Insertion:
                ctx.Msg("PDFATTACH: chọn điểm chèn.");
                return CommandResult.Continue;

            case Step.Options:
                if (_path != null && _insertion is { } pt)
                    return Attach(_path, pt, scale: 1.0, page: null, ctx);
                break;
        }

        return CommandResult.Continue;
    }

    private CommandResult CapturePath(CommandContext ctx, string rawInput)
    {
        // Whitespace is trimmed first, then quotes, so " \"C:\\a b.pdf\" " becomes C:\a b.pdf.
        var path = rawInput.Trim().Trim('"');
        if (string.IsNullOrEmpty(path))
        {
            ctx.Msg("PDFATTACH: cần đường dẫn file .pdf.");
            return CommandResult.Continue;
        }

        if (!IsPdfPath(path))
        {
            ctx.Msg("PDFATTACH: file phải có đuôi .pdf.");
            return CommandResult.Continue;
        }

        _path = path;
        _step = Step.Insertion;
        Prompt = "Điểm chèn:";
        ctx.Msg($"PDFATTACH: {Path.GetFileName(path)} — chọn điểm chèn.");
        return CommandResult.Continue;
    }

    private static CommandResult FinishWithOptions(
        CommandContext ctx,
        string text,
        string path,
        Vec2 insertion)
    {
        // A parse error keeps the Options step active with the specific error message shown.
        if (!TryParseScalePage(text, out var scale, out var page, out var error))
        {
            ctx.Msg(error);
            return CommandResult.Continue;
        }

        return Attach(path, insertion, scale, page, ctx);
    }

    /// <summary>
    /// The suffix test ignores case, so "Plan.PDF" passes. The file's existence is not checked
    /// here.
    /// </summary>
    public static bool IsPdfPath(string path) =>
        path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Phân tích chuỗi <c>scale</c> hoặc <c>scale,page</c>.
    /// </summary>
    public static bool TryParseScalePage(
        string text,
        out double scale,
        out int? page,
        out string error)
    {
        scale = 1.0;
        page = null;
        error = "";
        var trimmed = text.Trim();
        // Empty text is an error here, because Enter is handled separately by OnEnter.
        if (string.IsNullOrEmpty(trimmed))
        {
            error = "PDFATTACH: nhập tỷ lệ hoặc Enter = 1.";
            return false;
        }

        // The text is split at the first comma only. "2,3" gives scale 2 and page 3. "0,5" gives
        // scale "0", which fails as not positive, so a decimal comma cannot be used. "2,3,4"
        // leaves "3,4" as the page, which fails to parse.
        var comma = trimmed.IndexOf(',');
        var scaleRaw = comma >= 0 ? trimmed[..comma].Trim() : trimmed;
        var pageRaw = comma >= 0 ? trimmed[(comma + 1)..].Trim() : null;

        if (!TryParsePositiveDouble(scaleRaw, out scale))
        {
            error = "PDFATTACH: tỷ lệ phải là số dương.";
            return false;
        }

        if (pageRaw is null)
            return true;

        // A trailing comma such as "2," leaves an empty page part, which is rejected rather than
        // treated as no page.
        if (string.IsNullOrEmpty(pageRaw))
        {
            error = "PDFATTACH: số trang phải là số nguyên ≥ 1.";
            return false;
        }

        // Page parsing uses the current culture, and the page must be 1 or greater, so "2,0" is
        // rejected.
        if (!int.TryParse(pageRaw, out var pg) || pg < 1)
        {
            error = "PDFATTACH: số trang phải là số nguyên ≥ 1.";
            return false;
        }

        page = pg;
        return true;
    }

    private static bool TryParsePositiveDouble(string raw, out double value)
    {
        var trimmed = raw.Trim();
        // Invariant-culture parsing is tried first; NumberInput is the fallback. Zero and negative
        // values fail on both paths.
        if (double.TryParse(
                trimmed,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value) &&
            value > 0)
        {
            return true;
        }

        return NumberInput.TryParse(trimmed, out value) && value > 0;
    }

    public static CommandResult Attach(
        string pathInput,
        Vec2 insertion,
        double scale,
        int? page,
        CommandContext ctx)
    {
        // Input is checked again because Attach is public and can be reached without CapturePath
        // or TryParseScalePage.
        var rawInput = pathInput.Trim().Trim('"');
        if (string.IsNullOrEmpty(rawInput))
        {
            ctx.Msg("PDFATTACH: cần đường dẫn file .pdf.");
            return CommandResult.Continue;
        }

        if (!IsPdfPath(rawInput))
        {
            ctx.Msg("PDFATTACH: file phải có đuôi .pdf.");
            return CommandResult.Continue;
        }

        if (scale <= 0)
        {
            ctx.Msg("PDFATTACH: tỷ lệ phải là số dương.");
            return CommandResult.Continue;
        }

        // The document's file path, which may be empty for an unsaved drawing, is the base for
        // resolving a relative path.
        var dir = ctx.Document.FilePath;
        var resolved = CadPdfUnderlay.ResolvePath(rawInput, dir);
        var exists = File.Exists(resolved);

        // The path is stored as the user entered it, not the resolved form.
        var pdf = new CadPdfUnderlay
        {
            Path = rawInput,
            Insertion = insertion,
            Scale = scale,
            Page = page,
            LayerId = ctx.Document.CurrentLayerId,
            LevelId = ctx.Document.ActiveLevelId
        };

        // The underlay is added even when the file is missing. Only the message below changes.
        ctx.AddWithUndo(pdf, "PDFATTACH");

        var pageMsg = page is { } pg ? $", trang {pg}" : "";
        if (exists)
        {
            // The relative input is shown as well when it differs from the resolved path, ignoring
            // case.
            var msg = string.Equals(rawInput, resolved, StringComparison.OrdinalIgnoreCase)
                ? $"PDF gắn: {resolved} (tỷ lệ {scale}{pageMsg})"
                : $"PDF gắn: {resolved} (tương đối: {rawInput}, tỷ lệ {scale}{pageMsg})";
            ctx.Msg(msg);
        }
        else if (string.IsNullOrWhiteSpace(dir) && !Path.IsPathRooted(rawInput))
        {
            // Unsaved document and relative path: the path had no base to resolve against, so the
            // message suggests saving first or using an absolute path.
            ctx.Msg(
                $"PDFATTACH: không tìm thấy '{rawInput}'. " +
                "Lưu dự án trước để giải đường dẫn tương đối, hoặc dùng đường dẫn tuyệt đối.");
        }
        else
        {
            // Any other missing file is reported with the resolved path, plus the raw input when
            // the two differ.
            ctx.Msg(string.Equals(rawInput, resolved, StringComparison.OrdinalIgnoreCase)
                ? $"PDFATTACH: không tìm thấy file '{resolved}'."
                : $"PDFATTACH: không tìm thấy file '{resolved}' (đường dẫn nhập: '{rawInput}').");
        }

        return CommandResult.Completed;
    }
}
