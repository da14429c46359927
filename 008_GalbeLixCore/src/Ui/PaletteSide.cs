/*
 * Declares three value-only enums; each member's integer value follows declaration order from
 * zero.
 */
namespace GalbeLix.Core.Ui;

public enum PaletteSide { Trai, Phai }
public enum MepThanhLenh { Khong, Tren, Trai, Phai, TrenTrai, TrenPhai }
/// <summary>Phím soạn thảo.</summary>
public enum PhimSoanThao { Dan, Chep, Cat, ChonTatCa }
