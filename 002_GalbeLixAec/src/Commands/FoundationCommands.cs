/*
 * Registers foundation, ceiling and ramp entity kinds, each with a display name and a type test,
 * then binds command names to factories that build a new command object whenever called. Each
 * element gets an add command under four names, plus separate edit and list commands.
 */
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

/// <summary>Đăng ký loại thực thể và các lệnh tạo, sửa, liệt kê cho móng, trần và ram dốc.</summary>
public static class FoundationCommands {
    public static void Register(CommandEngine engine) {
        EntityKindRegistry.Register("FOOTING", "Móng", e => e is AecFoundation);
        EntityKindRegistry.Register("CEILING", "Trần", e => e is AecCeiling);
        EntityKindRegistry.Register("RAMP", "Ram dốc", e => e is AecRamp);

        // The four names all map to the same factory, so any of these aliases starts the same add
        // command.
        engine.RegisterMany(["FOOTING", "FOOTINGADD", "ADFOOTING", "FTG"], () => new FootingCommand());
        engine.Register("FOOTINGEDIT", () => new FootingEditCommand());
        engine.Register("FOOTINGLIST", () => new FootingListCommand());

        engine.RegisterMany(["CEILING", "CEILINGADD", "ADCEILING", "CLG"], () => new CeilingCommand());
        engine.Register("CEILINGEDIT", () => new CeilingEditCommand());
        engine.Register("CEILINGLIST", () => new CeilingListCommand());

        engine.RegisterMany(["RAMP", "RAMPADD", "ADRAMP", "RMP"], () => new RampCommand());
        engine.Register("RAMPEDIT", () => new RampEditCommand());
        engine.Register("RAMPLIST", () => new RampListCommand());
    }
}
