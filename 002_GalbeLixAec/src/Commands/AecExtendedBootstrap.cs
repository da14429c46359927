/*
 * Adds the extended AEC command set to a CommandEngine by binding a command name, or a set of
 * alias names, to a lambda that creates a new command object when called. Register takes a single
 * name, while RegisterMany gives every listed alias the same factory, so all aliases in one entry
 * lead to the same command type.
 */
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// Đăng ký nhóm lệnh AEC mở rộng vào <see cref="CommandEngine"/>.
/// </summary>
public static class AecExtendedBootstrap
{
    /// <summary>
    /// The engine must be passed in before any of these names can be typed; the method only adds
    /// registrations and keeps no state of its own.
    /// </summary>
    public static void Register(CommandEngine engine)
    {
        engine.Register("SCHEDULE", () => new ScheduleCommand());
        engine.RegisterMany(new[] { "KHOILUONG", "KLOUT" }, () => new BocKhoiLuongCommand());

        engine.RegisterMany(new[] { "COLUMN", "ADCOLUMN" }, () => new ColumnCommand());
        engine.RegisterMany(new[] { "BEAM", "ADBEAM" }, () => new BeamCommand());
        engine.RegisterMany(new[] { "ROOF", "ADROOF" }, () => new RoofCommand());
        engine.RegisterMany(new[] { "AXISGRID", "AXG" }, () => new AxisGridCommand());
        engine.RegisterMany(new[] { "AXISGRIDEDIT", "AXGEDIT" }, () => new AxisGridEditCommand());

        engine.Register("ELEVDRAW", () => new ElevationCommand());
        engine.Register("SECTION", () => new SectionCommand());
        engine.Register("SPACEAUTO", () => new SpaceAutoCommand());

        engine.RegisterMany(new[] { "STAIR", "ADSTAIR" }, () => new StairCommand());
        engine.RegisterMany(new[] { "CURTAINWALL", "CURTAIN", "ADCURTAIN" }, () => new CurtainWallCommand());
        engine.RegisterMany(new[] { "RAILING", "ADRAILING" }, () => new RailingCommand());
        engine.Register("TAG", () => new TagCommand());

        engine.RegisterMany(new[] { "MEPOAEC", "AECHELP" }, () => new RennobexAecHelpCommand());
    }
}
