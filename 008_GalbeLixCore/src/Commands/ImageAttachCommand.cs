/*
 * Attaches a raster image reference through three prompts: file path, insertion point, then scale.
 * CapturePath and OnPoint store the path and the point in fields, and every route ends in the
 * static Attach. Attach resolves the path against the document's own file path and checks that the
 * file exists. It sizes the frame from the image's pixel dimensions when these can be read, then
 * adds the entity with undo. A missing file still produces an unloaded placeholder entity rather
 * than an error. When TyLeDatTruoc holds a value, the scale prompt is skipped.
 */
using System.Globalization;
using System.IO;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>IMAGEATTACH — gắn ảnh raster. Path → Insertion → Scale prompts.</summary>
public sealed class ImageAttachCommand : CadCommandBase
{
    private enum Step
    {
        Path,
        Insertion,
        Scale,
    }

    /// <summary>
    /// _path and _insertion are filled in step order, and later steps check them before use.
    /// </summary>
    private Step _step = Step.Path;
    private string? _path;
    private Vec2? _insertion;

    public override string Name => "IMAGEATTACH";

    public override void Start(CommandContext ctx)
    {
        // Every field is reset at start, so no path or point from an earlier run carries over.
        _step = Step.Path;
        _path = null;
        _insertion = null;
        RubberBandFrom = null;
        RubberBandTo = null;
        Prompt = "Đường dẫn file ảnh (.png, .jpg, …):";
        ctx.Msg("IMAGEATTACH — gắn ảnh raster.");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        switch (_step)
        {
            case Step.Path:
                return CapturePath(ctx, text);
            // Text during the insertion step is ignored; the point must come from OnPoint.
            case Step.Scale:
                return CaptureScale(ctx, text);
            default:
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Points are ignored until a path has been captured.
        if (_step != Step.Insertion || string.IsNullOrEmpty(_path))
            return CommandResult.Continue;

        _insertion = point;

        // A preset scale finishes right after the click. It is not checked here; Attach rejects a
        // value of zero or less.
        if (TyLeDatTruoc.HasValue)
            return Finish(ctx, _path!, point, TyLeDatTruoc.Value);

        _step = Step.Scale;
        Prompt = "Tỷ lệ (Enter = 1):";
        ctx.Msg("IMAGEATTACH: chọn tỷ lệ hoặc Enter = 1.");
        return CommandResult.Continue;
    }

    /// <summary>Tỷ lệ đặt trước; nếu có, dùng ngay sau khi chọn điểm chèn.</summary>
    public double? TyLeDatTruoc { get; set; }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter never cancels. At the path and point steps it repeats the request, and at the
        // scale step it finishes with scale 1.
        return _step switch
        {
            Step.Path => PromptNeedPath(ctx),
            Step.Insertion => PromptNeedPoint(ctx),
            Step.Scale when _path is not null && _insertion is { } ip => Finish(ctx, _path, ip, 1.0),
            _ => CommandResult.Continue,
        };
    }

    private static CommandResult PromptNeedPath(CommandContext ctx)
    {
        ctx.Msg("IMAGEATTACH: cần đường dẫn file ảnh.");
        return CommandResult.Continue;
    }

    private static CommandResult PromptNeedPoint(CommandContext ctx)
    {
        ctx.Msg("IMAGEATTACH: chọn điểm chèn.");
        return CommandResult.Continue;
    }

    private CommandResult CapturePath(CommandContext ctx, string rawInput)
    {
        // Trim('"') removes every leading and trailing double quote after the whitespace trim. So
        // a pasted path in double quotes, such as C:\img\a.png, loses its quotes.
        var input = rawInput.Trim().Trim('"');
        if (string.IsNullOrEmpty(input))
        {
            ctx.Msg("IMAGEATTACH: cần đường dẫn file ảnh.");
            return CommandResult.Continue;
        }

        _path = input;
        _step = Step.Insertion;
        Prompt = "Điểm chèn:";
        ctx.Msg($"IMAGEATTACH: '{Path.GetFileName(input)}' — chọn điểm chèn.");
        return CommandResult.Continue;
    }

    private CommandResult CaptureScale(CommandContext ctx, string rawInput)
    {
        // Guards against scale text arriving before the path and the point are set.
        if (_path is null || _insertion is null)
            return CommandResult.Continue;

        var input = rawInput.Trim();
        // Empty input means scale 1, the same as Enter.
        if (input.Length == 0)
            return Finish(ctx, _path, _insertion.Value, 1.0);

        if (!TryParseScale(input, out var scale))
        {
            ctx.Msg("IMAGEATTACH: tỷ lệ phải là số dương.");
            return CommandResult.Continue;
        }

        return Finish(ctx, _path, _insertion.Value, scale);
    }

    /// <summary>Tỷ lệ > 0.0 (invariant hoặc văn hóa hiện tại).</summary>
    public static bool TryParseScale(string input, out double scale)
    {
        scale = 0;
        // NumberStyles.Float excludes thousands separators, so 0,5 fails under the invariant
        // culture and is retried with the current culture; a culture with a comma decimal
        // separator gives 0.5. Values such as -2 and 0 parse but fail the positive check.
        if (!double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out scale)
            && !double.TryParse(input, NumberStyles.Float, CultureInfo.CurrentCulture, out scale))
        {
            return false;
        }

        return scale > 0.0;
    }

    /// <summary>Gợi ý UX khi đường dẫn không phải ảnh raster quen thuộc.</summary>
    public static bool IsRasterImagePath(string path)
    {
        // The extension check ignores case and only drives an advisory message; Attach never
        // refuses a path because of it.
        var ext = Path.GetExtension(path);
        if (string.IsNullOrEmpty(ext))
            return false;

        return ext.Equals(".png", System.StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".jpg", System.StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".jpeg", System.StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".bmp", System.StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".gif", System.StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".tif", System.StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".tiff", System.StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".webp", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Echo tên file; tạo placeholder khi không tìm thấy file.</summary>
    public static CommandResult Attach(string pathInput, Vec2 insertion, double scale, CommandContext ctx)
    {
        // Attach is public and repeats the path trimming and the scale check, so direct callers
        // get the same validation as the prompts.
        var input = pathInput.Trim().Trim('"');
        if (string.IsNullOrEmpty(input))
        {
            ctx.Msg("IMAGEATTACH: cần đường dẫn file ảnh.");
            return CommandResult.Continue;
        }

        if (scale <= 0)
        {
            ctx.Msg("IMAGEATTACH: tỷ lệ phải là số dương.");
            return CommandResult.Continue;
        }

        var docPath = ctx.Document.FilePath;
        // Relative input is resolved against the document's FilePath by CadXref.ResolvePath. The
        // entity keeps the input as typed in Path, not the resolved form.
        var resolved = CadXref.ResolvePath(input, docPath);
        var fileExists = File.Exists(resolved);

        bool sized;
        int pxW = 0, pxH = 0;
        CadImageReference image;
        if (fileExists)
        {
            // If the size cannot be read, the pixel fields are zeroed and the frame falls back to
            // 1000 by 1000 units.
            sized = KichThuocAnh.TryDoc(resolved, out pxW, out pxH);
            if (!sized)
            {
                pxW = 0;
                pxH = 0;
            }

            image = new CadImageReference
            {
                Path = input,
                Insertion = insertion,
                Scale = scale,
                Width = sized ? pxW : 1000.0,
                Height = sized ? pxH : 1000.0,
                PixelWidth = pxW,
                PixelHeight = pxH,
                IsLoaded = true,
                LayerId = ctx.Document.CurrentLayerId,
                LevelId = ctx.Document.ActiveLevelId,
                Hyperlink = input,
            };
        }
        else
        {
            // The placeholder keeps the same default frame but is marked as not loaded.
            sized = false;
            image = new CadImageReference
            {
                Path = input,
                Insertion = insertion,
                Scale = scale,
                Width = 1000.0,
                Height = 1000.0,
                PixelWidth = 0,
                PixelHeight = 0,
                IsLoaded = false,
                LayerId = ctx.Document.CurrentLayerId,
                LevelId = ctx.Document.ActiveLevelId,
                Hyperlink = input,
            };
        }

        ctx.AddWithUndo(image, "IMAGEATTACH");

        // A case-insensitive comparison decides whether the message also echoes the relative path
        // as typed.
        var sameAsResolved = string.Equals(input, resolved, System.StringComparison.OrdinalIgnoreCase);
        if (fileExists)
        {
            ctx.Msg(sameAsResolved
                ? $"IMAGEATTACH: {resolved} (scale {scale:G})"
                : $"IMAGEATTACH: {resolved} (tương đối: {input}, scale {scale:G})");
        }
        else if (string.IsNullOrWhiteSpace(docPath) && !Path.IsPathRooted(input))
        {
            ctx.Msg($"IMAGEATTACH: không tìm thấy '{input}'. Lưu dự án trước để giải đường dẫn tương đối, hoặc dùng đường dẫn tuyệt đối.");
        }
        else
        {
            ctx.Msg(sameAsResolved
                ? $"IMAGEATTACH: không tìm thấy file '{resolved}' (placeholder vẫn được tạo)."
                : $"IMAGEATTACH: không tìm thấy file '{resolved}' (đường dẫn nhập: '{input}').");
        }

        // sized can only be true when the file exists, so the second branch covers an existing
        // file whose size could not be read.
        if (sized)
        {
            ctx.Msg($"IMAGEATTACH: ảnh {pxW}×{pxH} điểm ảnh → khung {image.EffectiveWidth:0.##}×{image.EffectiveHeight:0.##} (1 điểm ảnh = 1 đơn vị; đổi tỉ lệ bằng SCALE).");
        }
        else if (fileExists)
        {
            ctx.Msg("IMAGEATTACH: không đọc được kích thước ảnh — dùng khung mặc định, chỉnh bằng SCALE.");
        }

        if (!IsRasterImagePath(input))
        {
            ctx.Msg("IMAGEATTACH: gợi ý — dùng .png/.jpg/.bmp/.tif cho ảnh raster.");
        }

        // Returns Completed even for a missing file; only an empty path or a non-positive scale
        // returns Continue.
        return CommandResult.Completed;
    }

    private CommandResult Finish(CommandContext ctx, string path, Vec2 insertion, double scale)
    {
        return Attach(path, insertion, scale, ctx);
    }
}
