using GalbeLix.Core.Entities;

namespace GalbeLix.Aec.Entities;

/// <summary>
/// Quy tắc nối ống giữa các hệ thoát nước: thiết bị nào được thoát vào hệ
/// nào, hai hệ nào không được nối với nhau, và màu/kiểu nét mặc định theo hệ.
/// </summary>
public static class QuyTacHeOng
{
    /// <summary>
    /// Thiết bị vệ sinh nào được phép thoát vào hệ ống nào.
    /// </summary>
    public static bool ThoatDungHe(PlumbingFixtureKind loai, PipeSystem he)
        => he switch
        {
            PipeSystem.Drain => loai is not PlumbingFixtureKind.RoofDrain,
            PipeSystem.SoilDrain => loai is PlumbingFixtureKind.WaterCloset or PlumbingFixtureKind.Urinal or PlumbingFixtureKind.Other,
            PipeSystem.WasteDrain => loai is PlumbingFixtureKind.Lavatory or PlumbingFixtureKind.WashingMachine or PlumbingFixtureKind.FloorDrain or PlumbingFixtureKind.BalconyDrain,
            PipeSystem.StormDrain => loai is PlumbingFixtureKind.FloorDrain or PlumbingFixtureKind.BalconyDrain or PlumbingFixtureKind.RoofDrain,
            _ => false,
        };

    /// <summary>
    /// Hai hệ nào không được nối với nhau (nước mưa ↔ các hệ sinh hoạt,
    /// nước thải xí ↔ nước thải rửa).
    /// </summary>
    public static bool HaiHeKhongDuocNoi(PipeSystem a, PipeSystem b)
    {
        bool SinhHoat(PipeSystem h) => h is PipeSystem.SoilDrain or PipeSystem.WasteDrain or PipeSystem.Drain or PipeSystem.Vent;
        // Joining a system to itself is always allowed.
        if (a == b) return false;
        // Storm drain is checked on both sides so the rule is symmetric regardless of argument
        // order.
        if (a == PipeSystem.StormDrain) return SinhHoat(b);
        if (b == PipeSystem.StormDrain) return SinhHoat(a);
        // Apart from storm, only the soil and waste pair is forbidden; all other combinations
        // return false.
        return (a == PipeSystem.SoilDrain && b == PipeSystem.WasteDrain)
            || (a == PipeSystem.WasteDrain && b == PipeSystem.SoilDrain);
    }

    /// <summary>
    /// Màu mặc định khi tạo ống mới theo hệ, theo mã màu ACI.
    /// </summary>
    public static int MauMacDinh(PipeSystem he) => he switch
    {
        PipeSystem.SoilDrain => 6,
        PipeSystem.WasteDrain => 30,
        PipeSystem.StormDrain => 3,
        _ => 256,                     // ByLayer
    };

    /// <summary>
    /// Only storm drain gets a dashed line; every other system, including unknown ones, draws
    /// continuous.
    /// </summary>
    public static string KieuNetMacDinh(PipeSystem he) => he == PipeSystem.StormDrain ? "Dashed" : "Continuous";
}
