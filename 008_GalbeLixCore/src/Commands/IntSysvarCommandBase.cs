using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Integer system variable kept in <see cref="DraftingSettings"/>: the prompt shows the current value,
/// Enter reports it, a whole number in Min..Max stores it (and marks LastRun), anything else re-prompts.
/// </summary>
public abstract class IntSysvarCommandBase : CadCommandBase
{
    protected abstract int Min { get; }
    protected abstract int Max { get; }
    protected abstract int Default { get; }
    protected abstract int Get(DraftingSettings s);
    protected abstract void Set(DraftingSettings s, int value);
    protected virtual void MarkRun(DraftingSettings s) { }

    /// <summary>A stored value outside Min..Max reads as the default.</summary>
    protected int Resolve(DraftingSettings s) => Get(s) is var v && v >= Min && v <= Max ? v : Default;

    public override void Start(CommandContext ctx)
    {
        Prompt = $"{Name} ({Min}-{Max}) <{Resolve(ctx.Settings)}>:";
        ctx.Msg($"{Name} hiện tại: {Resolve(ctx.Settings)}");
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        ctx.Msg($"{Name} hiện tại: {Resolve(ctx.Settings)}");
        return CommandResult.Completed;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var value = (text ?? "").Trim();
        if (value.Length == 0) return OnEnter(ctx);
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) || n < Min || n > Max)
        {
            ctx.Msg($"{Name}: phải là số nguyên từ {Min} đến {Max}.");
            return CommandResult.Continue;
        }
        Set(ctx.Settings, n);
        MarkRun(ctx.Settings);
        ctx.Msg($"{Name} = {n}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
