/*
 * Registers the HVAC side with a command engine. It first calls the duct reference registration,
 * then registers four entity kinds, each with a code, a display label and a type test. Finally it
 * maps command names to factory lambdas that build the drawing, joining, listing and checking
 * commands.
 */
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;

namespace GalbeLix.Aec.Commands
{
    /// <summary>
    /// Đăng ký các lệnh HVAC: tham chiếu ống gió, các loại đối tượng của ngành
    /// gió và các lệnh vẽ, nối, liệt kê, soát lỗi.
    /// </summary>
    public static class MepHvacCommands
    {
        internal const string LayerName = "HVAC";

        public static void Register(CommandEngine engine)
        {
            AecDuctReferences.Register();

            EntityKindRegistry.Register("DUCT", "Ống gió", e => e is AecDuctRun);
            EntityKindRegistry.Register("GRILLE", "Miệng gió", e => e is AecAirTerminal);
            EntityKindRegistry.Register("DUCTFIT", "Phụ kiện gió", e => e is AecDuctFitting);
            EntityKindRegistry.Register("ACUNIT", "Dàn điều hoà", e => e is AecAcUnit);

            // Each name in the array is mapped to the same factory, so DUCT, DUCTRUN and ADDUCT
            // all start a DuctRunCommand.
            engine.RegisterMany(new[] { "DUCT", "DUCTRUN", "ADDUCT" },
                () => new DuctRunCommand());
            engine.RegisterMany(new[] { "GRILLE", "AIRTERMINAL" },
                () => new AirTerminalCommand());
            engine.RegisterMany(new[] { "ACUNIT", "HVACUNIT" },
                () => new AcUnitCommand());
            engine.RegisterMany(new[] { "DUCTFIT", "DUCTFITTING" },
                () => new DuctFittingCommand());
            engine.Register("DUCTJOIN", () => new DuctJoinCommand());
            engine.Register("DUCTLIST", () => new DuctListCommand());
            engine.Register("DUCTCHECK", () => new DuctCheckCommand());
        }
    }
}
