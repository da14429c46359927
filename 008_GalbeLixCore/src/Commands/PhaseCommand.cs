/*
 * Assigns a phase name to the selected entities in one undo step. If something is already selected
 * at Start, the command goes straight to the name prompt; otherwise ImpliedSelect collects a
 * selection until Enter. The name text then sets PhaseName on every selected entity, and a
 * LambdaUndo restores or reapplies those names.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>PHASE: gán tên phase cho các đối tượng chọn (tên "." = bỏ phase). Một bước undo.</summary>
public sealed class PhaseCommand : CadCommandBase
{
    private Vec2? _boxStart;
    private bool _daChon;

    public override string Name => "PHASE";
    public override bool ChonQuaImpliedSelect => true;

    public override void Start(CommandContext ctx)
    {
        // _daChon decides which stage the command starts in and switches input between selection
        // and free text.
        _daChon = ctx.Document.SelectedEntities().Any();
        ExpectsSelection = !_daChon;
        ExpectsFreeText = _daChon;
        Prompt = _daChon ? "Tên phase (. = bỏ phase):" : "Chọn đối tượng, Enter để xong:";
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
        => _daChon ? CommandResult.Continue : ImpliedSelect.OnPoint(ctx, point, ref _boxStart, p => RubberBandFrom = p);

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter at the name stage cancels without changing anything.
        if (_daChon) return CommandResult.Cancelled;
        if (ImpliedSelect.OnEnter(ctx, () => { }) == CommandResult.Cancelled) return CommandResult.Cancelled;
        _daChon = true;
        ExpectsSelection = false;
        ExpectsFreeText = true;
        Prompt = "Tên phase (. = bỏ phase):";
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        // Empty text, or text typed before a selection exists, is handled as Enter.
        if (!_daChon || t.Length == 0) return OnEnter(ctx);
        // "." clears the phase by setting it to null.
        string? ten = t == "." ? null : t;
        var vat = ctx.Document.SelectedEntities().ToList();
        // The old names are captured index-aligned with vat, so undo puts back each entity's own
        // earlier name.
        var cu = vat.Select(e => e.PhaseName).ToList();
        foreach (var e in vat) e.PhaseName = ten;
        // The undo entry is pushed after the names are already set; its redo branch reapplies the
        // same new name.
        ctx.Undo.Push(new LambdaUndo("PHASE",
            () => { for (int i = 0; i < vat.Count; i++) vat[i].PhaseName = cu[i]; ctx.Redraw(); },
            () => { foreach (var e in vat) e.PhaseName = ten; ctx.Redraw(); }));
        ctx.Msg($"PHASE: {vat.Count} đối tượng → {ten ?? "(không phase)"}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
