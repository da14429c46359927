/*
 * Registers the cable tray entity kind with a type test, and maps CABLETRAY and its alias CTRAY to
 * a new CableTrayCommand.
 */
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

public static class CableTrayCommands
{
    public static void Register(CommandEngine engine)
    {
        EntityKindRegistry.Register("CABLETRAY", "Máng/thang cáp", e => e is AecCableTray);
        engine.RegisterMany(new[] { "CABLETRAY", "CTRAY" }, () => new CableTrayCommand());
    }
}
