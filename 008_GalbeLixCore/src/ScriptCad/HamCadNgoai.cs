namespace GalbeLix.Core.ScriptCad;

/// <summary>Hàm CAD do phần khác (vd. Aec) khai qua <see cref="SoDangKyHamKichBan"/>.</summary>
public delegate KetQua<GiaTriHamCad> HamCadNgoai(LoiGoiHamCad goi);
