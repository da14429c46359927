/*
 * Runs a two-step interactive command that sets the horizontal justification of a single text or
 * attribute-definition entity. In the Pick step, a click selects the target through
 * TryPickTextEntity and moves to the Alignment step. Typed L/C/R, empty input or Enter then goes
 * to ApplyJustify, which records one undo entry and completes. _step and _target carry state
 * between calls, and Start resets both. The static helpers take explicit arguments, so they work
 * without the interactive steps.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// JUSTIFY — canh chỉnh ngang chữ (CadText / CadAttributeDef).
/// Bước: pick text → [Left/Center/Right] &lt;L&gt;. Một undo cho thao tác.
/// </summary>
public sealed class JustifyCommand : CadCommandBase
{
    private Step _step = Step.Pick;
    private Entity? _target;

    public override string Name => "JUSTIFY";

    public override void Start(CommandContext ctx)
    {
        _step = Step.Pick;
        _target = null;
        Prompt = "Chọn TEXT hoặc ATTDEF:";
        ctx.Msg("JUSTIFY — căn chỉnh ngang (L/C/R) cho CadText / CadAttributeDef");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Points clicked after a target is chosen are ignored; only typed text or Enter moves on
        // from the Alignment step.
        if (_step != Step.Pick) return CommandResult.Continue;

        var entity = TryPickTextEntity(point, ctx, out _);
        if (entity == null) return CommandResult.Continue;

        _target = entity;
        _step = Step.Alignment;
        // The current value is read only so the message can report it; the entity is not changed
        // yet.
        var justify = GetJustify(entity);
        Prompt = "Căn chỉnh [L/C/R] <L>:";
        ctx.Msg($"JUSTIFY — hiện tại {FormatJustify(justify)}.");
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_step != Step.Alignment || _target == null) return CommandResult.Continue;

        var kw = text.Trim();
        if (string.IsNullOrEmpty(kw)) kw = "L";   // mặc định

        if (!TryParseJustify(kw, out var justify))
        {
            ctx.Msg("JUSTIFY: nhập L (Left), C (Center), hoặc R (Right).");
            return CommandResult.Continue;
        }

        return ApplyJustify(ctx, _target, justify);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter without typing applies Left, the same default that empty typed input gets.
        if (_step == Step.Alignment && _target != null)
            return ApplyJustify(ctx, _target, TextJustify.Left);
        // Enter while still picking ends the command as cancelled; any other state just waits.
        return _step == Step.Pick ? CommandResult.Cancelled : CommandResult.Continue;
    }

    // -------------------- queries (test-safe) --------------------

    public static Entity? TryPickTextEntity(Vec2 point, CommandContext ctx, out bool rejected)
    {
        rejected = false;
        // The pick tolerance grows with camera scale, e.g. Scale 0.5 gives 4.0 drawing units.
        double tol = ctx.Camera.Scale * 8.0;
        var picked = SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings);
        if (picked == null) return null;
        if (picked is not CadText && picked is not CadAttributeDef)
        {
            ctx.Msg("JUSTIFY: chọn CadText (TEXT) hoặc CadAttributeDef (ATTDEF).");
            rejected = true;
            return null;
        }
        return picked;
    }

    public static TextJustify GetJustify(Entity entity)
        => entity switch
        {
            CadText t => t.Justify,
            CadAttributeDef d => d.Justify,
            _ => TextJustify.Left
        };

    /// <summary>
    /// Entities other than the two text types are left unchanged, matching GetJustify's Left
    /// fallback.
    /// </summary>
    public static void SetJustify(Entity entity, TextJustify justify)
    {
        switch (entity)
        {
            case CadText t: t.Justify = justify; break;
            case CadAttributeDef d: d.Justify = justify; break;
        }
    }

    public static bool TryParseJustify(string input, out TextJustify justify)
    {
        justify = TextJustify.Left;
        if (input.Length == 0) return false;
        // Whitespace-only input passes the length check but trims to empty, matches no keyword and
        // returns false.
        var k = input.Trim().ToUpperInvariant();
        if (k is "L" or "LEFT") { justify = TextJustify.Left; return true; }
        if (k is "C" or "CENTER" or "CENTRE") { justify = TextJustify.Center; return true; }
        if (k is "R" or "RIGHT") { justify = TextJustify.Right; return true; }
        return false;
    }

    public static string FormatJustify(TextJustify justify) => justify switch
    {
        TextJustify.Center => "Center",
        TextJustify.Right => "Right",
        _ => "Left"
    };

    public static CommandResult ApplyJustify(CommandContext ctx, Entity entity, TextJustify justify)
    {
        // Callers can pass any entity here, so other types are refused before any undo entry is
        // pushed.
        if (entity is not CadText && entity is not CadAttributeDef)
        {
            ctx.Msg("JUSTIFY: chỉ áp dụng cho CadText hoặc CadAttributeDef.");
            return CommandResult.Cancelled;
        }
        // A clone is taken before and after the change so undo and redo can restore each state.
        var oldClone = entity.CloneEntity();
        SetJustify(entity, justify);
        var newClone = entity.CloneEntity();
        ctx.PushGeometryUndo(entity, oldClone, newClone, "JUSTIFY");
        ctx.Msg($"JUSTIFY: {FormatJustify(justify)}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    private enum Step { Pick, Alignment }
}
