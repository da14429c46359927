namespace GalbeLix.Core.Script;

/// <summary>
/// Built-in function: name, argument count limits and implementation.
/// </summary>
/// <param name="Ten">Function name.</param>
/// <param name="SoToiThieu">Minimum number of arguments.</param>
/// <param name="SoToiDa">Maximum number of arguments; <c>null</c> = no limit.</param>
/// <param name="ThucThi">Implementation.</param>
public sealed record HamDungSan(string Ten, int SoToiThieu, int? SoToiDa, ThucThiHam ThucThi);
