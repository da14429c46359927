/*
 * Clips the active viewport to a rectangle picked with two points, or removes its clip with the
 * D/Delete keyword. The first point is kept in _corner1 and anchors the rubber band. The second
 * point hands both corners to ApplyClip, which checks the normalized rectangle, stores it under
 * the key from ViewportClipOverrides and redraws. Enter before both corners are picked cancels the
 * command.
 */
using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

public sealed class VpClipCommand : CadCommandBase
{
    public override string Name => "VPCLIP";

    /// <summary>
    /// Null until the first corner is picked; whether it is set decides if OnPoint starts or
    /// finishes the rectangle.
    /// </summary>
    private Vec2? _corner1;

    public override void Start(CommandContext ctx)
    {
        _corner1 = null;
        RubberBandFrom = null;
        var key = ViewportClipOverrides.ActiveViewportKey(ctx.Settings, ctx.Document);
        Prompt = "VPCLIP [Delete] <first corner>:";
        ctx.Msg($"VPCLIP — clip viewport {key} theo hình chữ nhật.");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Empty text is ignored rather than treated as Enter, so it neither cancels nor deletes.
        var t = text.Trim();
        if (string.IsNullOrEmpty(t))
            return CommandResult.Continue;

        if (IsDeleteKeyword(t))
            return DeleteClip(ctx);

        ctx.Msg("VPCLIP: chọn hai góc clip rect hoặc Delete (D).");
        return CommandResult.Continue;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_corner1 is null)
        {
            _corner1 = point;
            RubberBandFrom = point;
            Prompt = "Chỉ góc đối diện (clip rect):";
            return CommandResult.Continue;
        }

        return ApplyClip(ctx, _corner1.Value, point);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_corner1 is null)
        {
            ctx.Msg("VPCLIP: cần hai góc clip rect hoặc Delete.");
            return CommandResult.Cancelled;
        }

        ctx.Msg("VPCLIP: cần góc đối diện.");
        return CommandResult.Cancelled;
    }

    public static CommandResult ApplyClip(CommandContext ctx, Vec2 cornerA, Vec2 cornerB)
    {
        // Normalizing first lets the corners come in any order: (5,8) and (1,2) give min (1,2) and
        // max (5,8).
        var (min, max) = ViewportClipOverrides.NormalizeClipRect(cornerA, cornerB);
        // A rectangle with no area is rejected but the command stays open, and _corner1 stays set,
        // so the next point is paired with the same first corner.
        if (!ViewportClipOverrides.IsValidClipRect(min, max))
        {
            ctx.Msg("VPCLIP: clip rect phải có diện tích dương.");
            return CommandResult.Continue;
        }

        var key = ViewportClipOverrides.ActiveViewportKey(ctx.Settings, ctx.Document);
        // The corners go in as picked, while the message below prints the normalized min and max.
        ViewportClipOverrides.SetRectClip(ctx.Document, key, cornerA, cornerB);
        ctx.Msg(FormatClipMessage(key, min, max));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult DeleteClip(CommandContext ctx)
    {
        var key = ViewportClipOverrides.ActiveViewportKey(ctx.Settings, ctx.Document);
        // A viewport with no clip still ends the command, only without a redraw.
        if (!ViewportClipOverrides.ClearClip(ctx.Document, key))
        {
            ctx.Msg($"VPCLIP: viewport {key} chưa có clip boundary.");
            return CommandResult.Completed;
        }

        ctx.Msg($"VPCLIP: deleted clip boundary in viewport {key}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static bool IsDeleteKeyword(string input)
    {
        var t = input.Trim().ToUpperInvariant();
        return t is "D" or "DELETE";
    }

    public static string FormatClipMessage(string viewportKey, Vec2 clipMin, Vec2 clipMax)
    {
        return $"VPCLIP — viewport {viewportKey}: ({FormatCoord(clipMin.X)},{FormatCoord(clipMin.Y)})–({FormatCoord(clipMax.X)},{FormatCoord(clipMax.Y)}).";
    }

    /// <summary>
    /// Up to three decimals in invariant culture: 1.23456 prints as 1.235 and 2.0 prints as 2.
    /// </summary>
    private static string FormatCoord(double value) =>
        value.ToString("0.###", CultureInfo.InvariantCulture);
}
