/*
 * Provides a default implementation of the command interface. Point and text input keep the
 * command running, Enter completes it, and the preview is empty. Rubber-band endpoints are kept,
 * with the anchor's previous position recorded each time it moves. Subclasses supply Name and
 * Start and override only the handlers they need. An override of OnCancel should call the base
 * version so that both rubber-band ends are cleared.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Shared base for commands: rubber-band tracking (keeping the previous anchor when it moves),
/// prompt text and default no-op input handlers.
/// </summary>
public abstract class CadCommandBase : ICadCommand
{
    private Vec2? _rubberBandFrom;
    private Vec2? _rubberBandPrevious;

    public abstract string Name { get; }

    public abstract void Start(CommandContext ctx);

    public Vec2? RubberBandFrom
    {
        get => _rubberBandFrom;
        // Setting null also forgets the previous anchor. A new anchor more than 1e-9 away pushes
        // the current one into the previous slot. A first anchor, or one within 1e-9 of the
        // current one, leaves the previous slot as it was. Example: with From at (0,0), setting
        // (5,0) makes Previous (0,0), and setting (5,0) again keeps Previous at (0,0).
        protected set
        {
            if (!value.HasValue)
            {
                _rubberBandPrevious = null;
            }
            else if (_rubberBandFrom is { } previous
                     && Vec2.Distance(previous, value.Value) > 1e-9)
            {
                _rubberBandPrevious = previous;
            }
            _rubberBandFrom = value;
        }
    }

    public virtual Vec2? RubberBandPrevious => _rubberBandPrevious;

    public Vec2? RubberBandTo { get; protected set; }

    public bool ExpectsNumericText { get; protected set; }

    public virtual bool NhaTapChonSauKhiXong => false;

    public virtual bool BoTapChonSanKhiBatDau => false;

    public virtual bool WantsWidthHeightDynamicInput => false;

    public bool ExpectsSelection { get; protected set; }

    public virtual bool ChonQuaImpliedSelect => false;

    public bool ExpectsFreeText { get; protected set; }

    public virtual CommandResult OnPoint(Vec2 point, CommandContext ctx) => CommandResult.Continue;

    public virtual CommandResult OnText(string text, CommandContext ctx) => CommandResult.Continue;

    public virtual CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public virtual void OnCancel(CommandContext ctx)
    {
        // This assigns through the property rather than the field, so the null case also clears
        // RubberBandPrevious.
        RubberBandFrom = null;
        RubberBandTo = null;
    }

    public virtual IReadOnlyList<Entity> PreviewAt(Vec2 cursor, CommandContext ctx) =>
        Array.Empty<Entity>();

    public virtual Vec2 RangBuocDiemChuot(Vec2 p) => p;

    /// <summary>
    /// This setter is public while the property setter is protected, so code outside the command
    /// hierarchy can move only the free end.
    /// </summary>
    public void SetRubberBandTo(Vec2? to)
    {
        RubberBandTo = to;
    }

    public string Prompt { get; protected set; } = "";
}
