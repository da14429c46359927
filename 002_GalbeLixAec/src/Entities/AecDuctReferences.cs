/*
 * Registers a reader and a writer delegate for every id reference that the duct entities hold,
 * keyed by the kind strings below. Each reader returns null for entities of other types. Each
 * writer ignores other types and stores Guid.Empty when given null, which the entities treat as
 * unconnected.
 */
using System;
using GalbeLix.Core.Entities;
using Entity = GalbeLix.Core.Entities.Entity;

namespace GalbeLix.Aec.Entities;

/// <summary>Sổ tham chiếu AEC — gọi <see cref="Register"/> một lần khi khởi động.</summary>
public static class AecDuctReferences
{
    public const string KindRunToUnit = "tuyến gió→dàn";
    public const string KindTerminalToRun = "miệng gió→tuyến gió";
    public const string KindFittingUpstream = "phụ kiện gió→tuyến vào";
    public const string KindFittingDownstream = "phụ kiện gió→tuyến ra";
    public const string KindFittingBranch = "phụ kiện gió→tuyến nhánh";

    private static bool _registered;

    public static void Register()
    {
        // Calls after the first return at once, so each kind key is registered with
        // EntityReferenceRegistry only once.
        if (_registered) return;
        _registered = true;

        // The { } property pattern also rejects null entities before any id is read.
        EntityReferenceRegistry.Register(KindRunToUnit,
            e => e is AecDuctRun { } run ? run.UnitId : (Guid?)null,
            (e, id) => { if (e is AecDuctRun { } run) run.UnitId = id ?? Guid.Empty; });

        EntityReferenceRegistry.Register(KindTerminalToRun,
            e => e is AecAirTerminal { } terminal ? terminal.DuctRunId : (Guid?)null,
            (e, id) => { if (e is AecAirTerminal { } terminal) terminal.DuctRunId = id ?? Guid.Empty; });

        EntityReferenceRegistry.Register(KindFittingUpstream,
            e => e is AecDuctFitting { } f ? f.UpstreamRunId : (Guid?)null,
            (e, id) => { if (e is AecDuctFitting { } f) f.UpstreamRunId = id ?? Guid.Empty; });
        EntityReferenceRegistry.Register(KindFittingDownstream,
            e => e is AecDuctFitting { } f ? f.DownstreamRunId : (Guid?)null,
            (e, id) => { if (e is AecDuctFitting { } f) f.DownstreamRunId = id ?? Guid.Empty; });
        EntityReferenceRegistry.Register(KindFittingBranch,
            e => e is AecDuctFitting { } f ? f.BranchRunId : (Guid?)null,
            (e, id) => { if (e is AecDuctFitting { } f) f.BranchRunId = id ?? Guid.Empty; });
    }
}
