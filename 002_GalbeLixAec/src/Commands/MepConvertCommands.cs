using GalbeLix.Aec.Entities;
using GalbeLix.Aec.Model;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// Đăng ký lệnh chuyển vai hệ kỹ thuật: MEPCONVERT, MEPCV, CHUYENCODIEN.
/// </summary>
public static class MepConvertCommands
{
    public static void Register(CommandEngine engine)
    {
        // Three names start the same service-conversion command.
        engine.RegisterMany(new[] { "MEPCONVERT", "MEPCV", "CHUYENCODIEN" },
            () => new MepConvertCommand());
    }
}
