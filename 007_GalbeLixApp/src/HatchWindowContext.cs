/*
 * Holds the inputs a hatch dialog opens with: paper-space and gradient-tab flags, an optional
 * draft or existing hatch to edit, layer names, and a session.
 */
using System;
using System.Collections.Generic;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;

namespace GalbeLix.App;

public sealed class HatchWindowContext
{
    public bool InPaperSpace { get; init; }
    public bool OpenOnGradient { get; init; }

    public HatchDraft? Draft { get; init; }

    public CadHatch? EditTarget { get; init; }

    public IReadOnlyList<string> LayerNames { get; init; } = Array.Empty<string>();

    public HatchDialogSession Session { get; init; } = new();
}
