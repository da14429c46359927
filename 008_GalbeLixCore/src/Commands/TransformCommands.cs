/*
 * Registers the geometric-transform command names with the command engine, pairing each of the
 * seven names with a factory lambda that builds a new instance of its command class.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>Đăng ký các lệnh biến đổi hình học (nhóm G).</summary>
public static class TransformCommands
{
    public static void Register(CommandEngine engine)
    {
        engine.Register("MOVE", () => new MoveCommand());
        engine.Register("COPY", () => new CopyCommand());
        engine.Register("ROTATE", () => new RotateCommand());
        engine.Register("SCALE", () => new ScaleCommand());
        engine.Register("MIRROR", () => new MirrorCommand());
        engine.Register("ALIGN", () => new AlignCommand());
        engine.Register("FENCE", () => new FenceCommand());
    }
}
