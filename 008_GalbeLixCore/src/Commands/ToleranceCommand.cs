/*
 * Creates a geometric tolerance entity in two steps: the first accepted text becomes the frame
 * content, then a picked point places it. OnText and OnPoint share the _content field, which Start
 * resets, so a point picked before any text only prompts again. Placement goes through the static
 * ApplyTolerance. It validates with TryCreate, then applies the text layer, the active level and
 * the current lineweight, and adds the entity with undo.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>TOLERANCE — khung dung sai hình học.</summary>
public sealed class ToleranceCommand : CadCommandBase
{
    public override string Name => "TOLERANCE";

    /// <summary>
    /// Null until valid text arrives. Once set, further text is ignored and the next point
    /// completes the command.
    /// </summary>
    private string? _content;

    public override void Start(CommandContext ctx)
    {
        _content = null;
        // Clears RubberBandFrom because the frame needs only one point.
        RubberBandFrom = null;
        Prompt = "Nhập dung sai (vd ⌀0.1 hoặc POSITION|⌀0.05|A):";
        ctx.Msg("TOLERANCE — khung dung sai hình học (feature control frame)");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_content is not null) return CommandResult.Continue;
        if (string.IsNullOrWhiteSpace(text))
        {
            ctx.Msg("TOLERANCE: nội dung dung sai không được trống.");
            return CommandResult.Continue;
        }

        _content = text.Trim();
        Prompt = "Chỉ điểm chèn khung dung sai:";
        return CommandResult.Continue;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_content is null)
        {
            ctx.Msg("TOLERANCE: nhập nội dung dung sai trước.");
            return CommandResult.Continue;
        }

        return ApplyTolerance(ctx, point, _content, null);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter never places the frame. Both branches cancel and differ only in which step was
        // missing.
        if (_content is null)
        {
            ctx.Msg("TOLERANCE: cần nội dung dung sai.");
            return CommandResult.Cancelled;
        }

        ctx.Msg("TOLERANCE: cần điểm chèn.");
        return CommandResult.Cancelled;
    }

    public static bool TryCreate(
        Vec2 position,
        string content,
        out CadTolerance tolerance,
        out string message,
        double? textHeight = null)
    {
        tolerance = null!;
        message = "";
        if (string.IsNullOrWhiteSpace(content))
        {
            message = "TOLERANCE: nội dung dung sai không được trống.";
            return false;
        }

        tolerance = new CadTolerance
        {
            Position = position,
            Content = content.Trim(),
            TextHeight = textHeight ?? 250.0,
        };
        return true;
    }

    public static CommandResult ApplyTolerance(
        CommandContext ctx,
        Vec2 position,
        string content,
        double? textHeight = null)
    {
        if (!TryCreate(position, content, out var tolerance, out var message, textHeight))
        {
            ctx.Msg(message);
            return CommandResult.Cancelled;
        }

        // These steps follow TryCreate, so rejected content returns before any layer, level or
        // undo state is read or changed.
        tolerance.LayerId = TextlayerCommand.ResolveTextLayerId(ctx);
        tolerance.LevelId = ctx.Document.ActiveLevelId;
        LweightCommand.ApplyCurrentLineweight(tolerance, ctx);
        ctx.AddWithUndo(tolerance, "TOLERANCE");
        ctx.Msg($"TOLERANCE: \"{tolerance.Content}\".");
        return CommandResult.Completed;
    }
}
