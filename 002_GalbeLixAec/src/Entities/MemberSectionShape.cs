namespace GalbeLix.Aec.Entities;

/// <summary>
/// Hình dạng tiết diện của thanh AEC (<see cref="IAecMember"/>).
/// <see cref="Rectangular"/> = khối đặc chữ nhật, mặc định.
/// </summary>
public enum MemberSectionShape
{
    /// <summary>Khối đặc chữ nhật - mặc định.</summary>
    Rectangular = 0,
    /// <summary>Tiết diện tròn.</summary>
    Tron = 1,
    /// <summary>Thép hình chữ I (AISC W/S/HP).</summary>
    ThepI = 2,
    /// <summary>Thép hình chữ H.</summary>
    ThepH = 3,
    /// <summary>Thép hình chữ C (AISC C).</summary>
    ThepC = 4,
    /// <summary>Thép hình chữ L.</summary>
    ThepL = 5,
    /// <summary>Thép ống hộp (AISC HSS).</summary>
    ThepHop = 6,
}

/// <summary>
/// A new steel shape added to the enum must also be listed in LaThepHinh, or it reports false.
/// </summary>
public static class MemberSectionShapeExtensions
{
    /// <summary>
    /// True cho các tiết diện thép hình (I, H, C, L, hộp); false cho chữ nhật và tròn.
    /// </summary>
    public static bool LaThepHinh(this MemberSectionShape s)
        => s switch
        {
            MemberSectionShape.ThepI or MemberSectionShape.ThepH or
            MemberSectionShape.ThepC or MemberSectionShape.ThepL or
            MemberSectionShape.ThepHop => true,
            _ => false,
        };

    /// <summary>
    /// Rectangular and any value not listed, including undefined casts, fall to the "chữ nhật"
    /// label.
    /// </summary>
    public static string Nhan(this MemberSectionShape s) => s switch
    {
        MemberSectionShape.Tron    => "tròn",
        MemberSectionShape.ThepI   => "thép I",
        MemberSectionShape.ThepH   => "thép H",
        MemberSectionShape.ThepC   => "thép C",
        MemberSectionShape.ThepL   => "thép L",
        MemberSectionShape.ThepHop => "thép hộp",
        _                          => "chữ nhật",
    };
}
