/*
 * Lists and edits the named dimensional parameters in the document's constraint library. Enter
 * lists them all. A bare name prints one parameter. "name=value" reapplies that parameter's
 * constraint to the entities it refers to through DimensionalConstraintCommand.TryApply. A
 * successful edit pushes two undo entries, one for the changed entity's geometry and one for the
 * stored value. The command stays open after each entry until "X" is typed.
 */
using System.Globalization;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

public sealed class ParametersCommand : CadCommandBase
{
    public override string Name => "PARAMETERS";

    public override void Start(CommandContext ctx)
    {
        Prompt = "Tham số (ví dụ d1=1200), Enter để liệt kê, X để thoát:";
        List(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text.Trim();
        // Empty input keeps the prompt; listing happens through OnEnter instead.
        if (input.Length == 0) return CommandResult.Continue;
        // Case-insensitive, so "x" also exits; this is the only text that completes the command.
        if (input.Equals("X", System.StringComparison.OrdinalIgnoreCase))
        {
            ctx.Msg("PARAMETERS: thoát.");
            return CommandResult.Completed;
        }

        var library = ctx.Document.Constraints;
        // The input is split at the first '=', so "d1=1200" gives the name "d1" and the value text
        // "1200". Text without '=' is treated as a name lookup.
        var eq = input.IndexOf('=');
        if (eq < 0)
        {
            var existing = library.FindByName(input);
            if (existing is null) ctx.Msg($"PARAMETERS: không có tham số '{input}'.");
            else ctx.Msg($"{existing.Name} = {existing.Value:0.###} ({existing.Kind})");
            return CommandResult.Continue;
        }

        var name = input[..eq].Trim();
        var valueText = input[(eq + 1)..].Trim();
        // Only the invariant culture is accepted, so the decimal mark must be '.'; "12,5" is
        // reported as not a number.
        if (!double.TryParse(valueText, NumberStyles.Float, CultureInfo.InvariantCulture, out var newValue))
        {
            ctx.Msg($"PARAMETERS: '{valueText}' không phải số.");
            return CommandResult.Continue;
        }

        var param = library.FindByName(name);
        if (param is null)
        {
            ctx.Msg($"PARAMETERS: không có tham số '{name}'.");
            return CommandResult.Continue;
        }

        // The parameter's first entity must still be in the active entities, otherwise the edit
        // stops before anything changes.
        var a = ctx.Document.ActiveEntities.FirstOrDefault(e => e.Id == param.FirstId);
        if (a is null)
        {
            ctx.Msg($"PARAMETERS: đối tượng của '{name}' không còn trong bản vẽ.");
            return CommandResult.Continue;
        }
        // An empty second id means a single-entity parameter, so b stays null.
        var b = param.SecondId == System.Guid.Empty ? null
            : ctx.Document.ActiveEntities.FirstOrDefault(e => e.Id == param.SecondId);
        // The second entity, when present, is the one snapshotted for undo; otherwise the first
        // is.
        var target = b ?? a;

        // Cloned before TryApply so the undo entry holds the geometry from before the constraint
        // was applied.
        var targetBefore = target.CloneEntity();
        // On failure the error text is printed, no undo entries are pushed and the stored value
        // stays unchanged.
        if (!DimensionalConstraintCommand.TryApply(param.Kind, a, b, newValue, out var error))
        {
            ctx.Msg($"PARAMETERS: {error}");
            return CommandResult.Continue;
        }

        var targetAfter = target.CloneEntity();
        ctx.PushGeometryUndo(target, targetBefore, targetAfter, "PARAMETERS");

        // The old value is captured so the lambda undo can restore it; both lambdas redraw after
        // setting the value.
        var oldValue = param.Value;
        param.Value = newValue;
        ctx.Undo.Push(new LambdaUndo(
            "PARAMETERS",
            () => { param.Value = oldValue; ctx.Redraw(); },
            () => { param.Value = newValue; ctx.Redraw(); }));
        ctx.Msg($"PARAMETERS: {param.Name} = {newValue:0.###}.");
        ctx.Redraw();
        // Returns Continue, so more parameters can be edited in the same run.
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        List(ctx);
        return CommandResult.Continue;
    }

    private static void List(CommandContext ctx)
    {
        var library = ctx.Document.Constraints;
        // An empty library gets a hint message instead of a header.
        if (library.Dimensional.Count == 0)
        {
            ctx.Msg("PARAMETERS: chưa có tham số nào. Dùng DCLINEAR / DCALIGNED / DCRADIUS để tạo.");
            return;
        }

        ctx.Msg($"PARAMETERS — {library.Dimensional.Count} tham số:");
        // Each value is printed with up to three decimals, for example 1200.5 as "1200.5".
        foreach (var param in library.Dimensional)
            ctx.Msg($"  {param.Name} = {param.Value:0.###}  ({param.Kind})");
    }
}
