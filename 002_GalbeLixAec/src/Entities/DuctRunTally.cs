namespace GalbeLix.Aec.Entities
{
    /// <summary>
    /// 送风管段统计 — 纯值：所载终端数与风量、截面积、等效直径、风速，
    /// 推荐风速上限（见 <see cref="DuctSizing.RecommendedMaxVelocityMs"/>）及按该上限所需的截面积/圆管直径、
    /// 是否偏小、平面长度、是否归属机组。
    /// </summary>
    public readonly record struct DuctRunTally(int TerminalCount, double CarriedAirflowM3H,
        double AreaM2, double EquivalentDiameterMm, double VelocityMs,
        double RecommendedMaxVelocityMs, double RequiredAreaM2, double RequiredRoundDiameterMm,
        bool Undersized, double PlanLengthMm, bool HasUnit);

    /// <summary>
    /// 空调机组风系统汇总 — 纯值：送风段与终端数量、送/回风量、机组铭牌风量与冷量。
    /// 风量单位与 <see cref="DuctRunTally"/> 一致（m³/h）。
    /// </summary>
    /// <param name="RunCount">送风段数量。</param>
    /// <param name="TerminalCount">终端数量。</param>
    /// <param name="SupplyAirflowM3H">送风量总和（m³/h）。</param>
    /// <param name="ReturnAirflowM3H">回风量总和（m³/h）。</param>
    /// <param name="UnitAirflowM3H">机组铭牌风量（可能为 0）。</param>
    /// <param name="SupplyExceedsUnit">送风量是否超过机组铭牌风量。</param>
    /// <param name="HasRun">是否存在送风段。</param>
    /// <param name="CoolingCapacityW">可用冷量 W 总和。</param>
    public readonly record struct AcUnitTally(int RunCount, int TerminalCount,
        double SupplyAirflowM3H, double ReturnAirflowM3H, double UnitAirflowM3H,
        bool SupplyExceedsUnit, bool HasRun, double CoolingCapacityW);
}
