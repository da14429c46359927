/*
 * Runs the TAG command in two steps: a picked point selects a door or window, then typed text
 * becomes that element's tag. Start resets _targetId and _waitingText, OnPoint sets both once a
 * hit is found, and OnText reads them before writing the tag and redrawing.
 */
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

public sealed class TagCommand : CadCommandBase
{
    private Guid? _targetId;
    private bool _waitingText;

    public override string Name => "TAG";

    public override void Start(CommandContext ctx)
    {
        _targetId = null;
        _waitingText = false;
        Prompt = "Chọn cửa hoặc cửa sổ để gắn tag:";
        ctx.Msg("TAG");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Once a target is held, further clicks are ignored until text arrives.
        if (_waitingText)
            return CommandResult.Continue;

        Entity? target = null;

        // Doors are searched before windows, so where both lie within the 500 hit tolerance the
        // door wins; an element whose host wall is not among the active entities is skipped.
        foreach (var door in ctx.Document.ActiveEntities.OfType<AecDoor>())
        {
            var wall = ctx.Document.ActiveEntities.OfType<AecWall>()
                .FirstOrDefault(w => w.Id == door.HostWallId);

            if (wall is null) continue;

            door.ResolveGeometry(wall);
            if (door.HitTest(point, 500))
            {
                target = door;
                break;
            }
        }

        if (target is null)
        {
            foreach (var window in ctx.Document.ActiveEntities.OfType<AecWindow>())
            {
                var wall = ctx.Document.ActiveEntities.OfType<AecWall>()
                    .FirstOrDefault(w => w.Id == window.HostWallId);

                if (wall is null) continue;

                window.ResolveGeometry(wall);
                if (window.HitTest(point, 500))
                {
                    target = window;
                    break;
                }
            }
        }

        // A miss keeps the command running so the user can click again.
        if (target is null)
        {
            ctx.Msg("Không tìm thấy cửa/cửa sổ.");
            return CommandResult.Continue;
        }

        _targetId = target.Id;
        _waitingText = true;
        Prompt = "Nhập tag:";
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (!_waitingText || !_targetId.HasValue)
            return CommandResult.Continue;

        // Text is trimmed, and an empty result is still written as the tag.
        text = text.Trim();
        // The target is looked up again by id, so if it is no longer active the command is
        // cancelled instead of tagging.
        var entity = ctx.Document.ActiveEntities.FirstOrDefault(e => e.Id == _targetId);

        switch (entity)
        {
            case AecDoor door:
                door.Tag = text;
                ctx.Msg($"Door tag = {text}");
                break;
            case AecWindow window:
                window.Tag = text;
                ctx.Msg($"Window tag = {text}");
                break;
            default:
                return CommandResult.Cancelled;
        }

        ctx.Redraw();
        return CommandResult.Completed;
    }
}
