/*
 * Runs a prompt sequence that picks one raster image reference, then asks for brightness, contrast
 * and fade in that order, each from 0 to 100. BeginAdjust copies the image's current values into
 * the command's fields, and each step updates only its own field. Nothing touches the image until
 * ApplyAdjust writes all three at once, between two clones pushed as one undo step. A preselection
 * of exactly one image skips the pick step. Enter at a value step keeps the shown value, while
 * Enter before an image is picked cancels the command.
 */
using System.Globalization;
using System.IO;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>IMAGEADJUST — chỉnh độ sáng/tương phản/mờ của ảnh raster. Giá trị
/// lưu vào ảnh nhưng vùng vẽ chưa áp lên ảnh khi hiện.</summary>
public sealed class ImageAdjustCommand : CadCommandBase
{
    /// <summary>
    /// Steps run strictly Pick, Brightness, Contrast, Fade, and each handler moves _step forward by
    /// one.
    /// </summary>
    private enum Step
    {
        Pick,
        Brightness,
        Contrast,
        Fade,
    }

    private Step _step = Step.Pick;
    private CadImageReference? _target;
    /// <summary>
    /// Working copies of the three values. They are seeded from the image and written back only by
    /// ApplyAdjust.
    /// </summary>
    private int _brightness;
    private int _contrast;
    private int _fade;

    public override string Name => "IMAGEADJUST";

    public override void Start(CommandContext ctx)
    {
        // With a preselection the prompts start at brightness; otherwise the fields are reset so
        // the pick step starts from a clean state.
        _target = GetPreselectedImage(ctx.Document);
        if (_target is not null)
        {
            BeginAdjust(_target, ctx);
            return;
        }

        _step = Step.Pick;
        _target = null;
        RubberBandFrom = null;
        Prompt = "Chọn image reference:";
        ctx.Msg("IMAGEADJUST — chỉnh độ sáng/tương phản/mờ của ảnh raster (giá trị được lưu vào ảnh; vùng vẽ chưa áp khi hiện).");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_step != Step.Pick)
            return CommandResult.Continue;

        // A miss or a non-image hit leaves the step at Pick so the user can click again;
        // TryPickImage has already reported a non-image hit.
        var image = TryPickImage(point, ctx, out _);
        if (image is null)
            return CommandResult.Continue;

        BeginAdjust(image, ctx);
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_step)
        {
            case Step.Pick:
                ctx.Msg("IMAGEADJUST: cần chọn CadImageReference.");
                // Enter without a picked image ends the command as Cancelled, not Completed.
                return CommandResult.Cancelled;

            case Step.Brightness:
                return AdvanceFromBrightness(ctx, _brightness);

            case Step.Contrast:
                return AdvanceFromContrast(ctx, _contrast);

            case Step.Fade:
                // Fade is the last step, so Enter here applies the stored values. A sequence of
                // three Enters writes back the image's own values unchanged.
                if (_target is not null)
                    return ApplyAdjust(ctx, _target, _brightness, _contrast, _fade);
                break;
        }

        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Text typed before an image is picked is ignored.
        if (_target is null)
            return CommandResult.Continue;

        switch (_step)
        {
            case Step.Brightness:
                // The current value is passed as the fallback so empty text keeps it. On failure
                // the step and the field stay unchanged, and the same prompt repeats.
                if (!TryParseAdjustValue(text, _brightness, out var brightness))
                {
                    ctx.Msg("IMAGEADJUST: brightness phải từ 0 đến 100.");
                    return CommandResult.Continue;
                }

                return AdvanceFromBrightness(ctx, brightness);

            case Step.Contrast:
                if (!TryParseAdjustValue(text, _contrast, out var contrast))
                {
                    ctx.Msg("IMAGEADJUST: contrast phải từ 0 đến 100.");
                    return CommandResult.Continue;
                }

                return AdvanceFromContrast(ctx, contrast);

            case Step.Fade:
                if (!TryParseAdjustValue(text, _fade, out var fade))
                {
                    ctx.Msg("IMAGEADJUST: fade phải từ 0 đến 100.");
                    return CommandResult.Continue;
                }

                // Unlike the earlier steps, the fade value goes straight to ApplyAdjust without
                // being stored in _fade.
                return ApplyAdjust(ctx, _target, _brightness, _contrast, fade);

            default:
                return CommandResult.Continue;
        }
    }

    private void BeginAdjust(CadImageReference image, CommandContext ctx)
    {
        _target = image;
        _brightness = image.Brightness;
        _contrast = image.Contrast;
        _fade = image.Fade;
        _step = Step.Brightness;
        RubberBandFrom = null;
        Prompt = FormatBrightnessPrompt(_brightness);
        ctx.Msg($"IMAGEADJUST — {DescribeImage(image)}; nhập brightness/contrast/fade (Enter = giữ nguyên).");
    }

    private CommandResult AdvanceFromBrightness(CommandContext ctx, int brightness)
    {
        _brightness = brightness;
        _step = Step.Contrast;
        // Each prompt shows the value carried over from the image, so Enter accepts it.
        Prompt = FormatContrastPrompt(_contrast);
        return CommandResult.Continue;
    }

    private CommandResult AdvanceFromContrast(CommandContext ctx, int contrast)
    {
        _contrast = contrast;
        _step = Step.Fade;
        Prompt = FormatFadePrompt(_fade);
        return CommandResult.Continue;
    }

    /// <summary>Exactly one selected image reference counts as pre-selection.</summary>
    public static CadImageReference? GetPreselectedImage(ProjectDocument doc)
    {
        var picked = doc.SelectedEntities().OfType<CadImageReference>().ToList();
        // Zero images or several selected images give null, so the user must pick one.
        return picked.Count == 1 ? picked[0] : null;
    }

    /// <summary>Pick a viewport entity; only an image reference advances.</summary>
    public static CadImageReference? TryPickImage(Vec2 point, CommandContext ctx, out bool rejected)
    {
        rejected = false;
        // The pick tolerance grows with Camera.Scale: a scale of 2 gives 16 and a scale of 0.5
        // gives 4.
        var pickTol = ctx.Camera.Scale * 8.0;
        var hit = SelectionService.PickEntity(ctx.Document, point, pickTol, ctx.Settings);
        if (hit is null)
            return null;

        if (hit is CadImageReference image)
            return image;

        ctx.Msg("IMAGEADJUST: chọn CadImageReference.");
        // rejected is true only when something other than an image was hit; a plain miss leaves it
        // false.
        rejected = true;
        return null;
    }

    public static bool IsValidAdjustValue(int value) => value is >= 0 and <= 100;

    /// <summary>Empty input keeps <paramref name="current"/>; non-numeric input
    /// is rejected (caller prompts again) rather than silently coerced to a
    /// default.</summary>
    public static bool TryParseAdjustValue(string text, int current, out int value)
    {
        value = current;
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
            return true;

        // Tries the invariant culture first, then the current culture. A failed parse still
        // overwrites the output, so callers must ignore value whenever false is returned.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out value))
        {
            return false;
        }

        // A parsed number outside 0 to 100 fails; for example, 150 parses but the method returns
        // false.
        return IsValidAdjustValue(value);
    }

    public static CommandResult ApplyAdjust(
        CommandContext ctx,
        CadImageReference image,
        int brightness,
        int contrast,
        int fade)
    {
        // ApplyAdjust is public, so it checks all three values again. Any value out of range keeps
        // the command open without changing the image.
        if (!IsValidAdjustValue(brightness)
            || !IsValidAdjustValue(contrast)
            || !IsValidAdjustValue(fade))
        {
            ctx.Msg("IMAGEADJUST: brightness/contrast/fade phải từ 0 đến 100.");
            return CommandResult.Continue;
        }

        // The before clone must be taken ahead of the three assignments and the after clone behind
        // them, so undo and redo restore exactly these two states.
        var before = image.CloneEntity();
        image.Brightness = brightness;
        image.Contrast = contrast;
        image.Fade = fade;
        var after = image.CloneEntity();

        ctx.PushGeometryUndo(image, before, after, "IMAGEADJUST");

        ctx.Msg(FormatAdjustMessage(image, brightness, contrast, fade));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static string FormatAdjustMessage(CadImageReference image, int brightness, int contrast, int fade) =>
        $"IMAGEADJUST — {DescribeImage(image)}: brightness={brightness}, contrast={contrast}, fade={fade}.";

    public static string FormatBrightnessPrompt(int current) =>
        $"Brightness (0–100) <{current}>:";

    public static string FormatContrastPrompt(int current) =>
        $"Contrast (0–100) <{current}>:";

    public static string FormatFadePrompt(int current) =>
        $"Fade (0–100) <{current}>:";

    /// <summary>
    /// An empty path shows a fixed label; otherwise only the file-name part of the path is shown.
    /// </summary>
    private static string DescribeImage(CadImageReference image) =>
        Path.GetFileName(string.IsNullOrEmpty(image.Path) ? "(image)" : image.Path);
}
