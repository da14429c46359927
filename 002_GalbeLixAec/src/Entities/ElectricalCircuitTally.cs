namespace GalbeLix.Aec.Entities;

/// <summary>
/// Kết quả tổng hợp phụ tải điện của một mạch: số thiết bị, tải nối và tải
/// tính toán, dòng điện, chiều dài tuyến và dây, sụt áp, tiết diện dây yêu cầu
/// cùng các cờ quá tải và vượt sụt áp.
/// </summary>
public readonly record struct ElectricalCircuitTally(
    int DeviceCount,
    double ConnectedLoadW,
    double DesignLoadW,
    double ApparentPowerVa,
    double DesignApparentPowerVa,
    double PowerFactor,
    double CurrentA,
    double RouteLengthMm,
    bool HasRoute,
    double ConductorLengthMm,
    double VoltageDropVolt,
    double VoltageDropPercent,
    double RequiredConductorMm2,
    bool Overloaded,
    bool DropExceeded)
{
    /// <summary>Dây chọn nhỏ hơn tiết diện yêu cầu, với dung sai rất nhỏ.</summary>
    /// <param name="dangChonMm2">Tiết diện dây đã chọn, mm²</param>
    public bool ConductorUndersized(double dangChonMm2) =>
        dangChonMm2 + 1e-9 < RequiredConductorMm2;
}
