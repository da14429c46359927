namespace GalbeLix.Core.Script;

/// <summary>
/// Table of built-in functions (<see cref="HamDungSan"/>) and special forms
/// (<see cref="ThucThiDangDacBiet"/>), looked up by exact name.
/// </summary>
public sealed class BangHam
{
    /// <summary>
    /// Keys are stored already normalized by BoDoc.ChuanHoaTen. ThuLayHam and ThuLayDangDacBiet do
    /// not normalize, so they match only names already in that form.
    /// </summary>
    private readonly Dictionary<string, HamDungSan> _ham = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ThucThiDangDacBiet> _dang = new(StringComparer.Ordinal);

    /// <summary>
    /// Name without diacritics → exact function name; <c>null</c> when several exact names share it.
    /// Used by <see cref="ThuLayHamBoDau"/>.
    /// </summary>
    private readonly Dictionary<string, string?> _tenBoDau = new(StringComparer.Ordinal);

    /// <summary>Registers a built-in function under its normalized name.</summary>
    public void DangKyHam(string ten, int soToiThieu, int? soToiDa, ThucThiHam thucThi)
    {
        var chuan = BoDoc.ChuanHoaTen(ten);
        // Registering an existing name replaces the earlier function.
        _ham[chuan] = new HamDungSan(chuan, soToiThieu, soToiDa, thucThi);
        GhiChiMucBoDau(chuan);
    }

    /// <summary>
    /// Registers an alias for an existing function; returns <c>false</c> when the original name is unknown.
    /// </summary>
    public bool DatBiDanh(string biDanh, string tenGoc)
    {
        if (!_ham.TryGetValue(BoDoc.ChuanHoaTen(tenGoc), out var ham))
            return false;
        var chuan = BoDoc.ChuanHoaTen(biDanh);
        // The alias gets a copy carrying its own name, so argument-count errors name the alias
        // that was called.
        _ham[chuan] = ham with { Ten = chuan };
        GhiChiMucBoDau(chuan);
        return true;
    }

    /// <summary>Registers a special form, which receives its arguments unevaluated.</summary>
    public void DangKyDangDacBiet(string ten, ThucThiDangDacBiet thucThi) =>
        _dang[BoDoc.ChuanHoaTen(ten)] = thucThi;

    /// <summary>Registers an alias for an existing special form; returns <c>false</c> when the original
    /// name is unknown.</summary>
    public bool DatBiDanhDangDacBiet(string biDanh, string tenGoc)
    {
        if (!_dang.TryGetValue(BoDoc.ChuanHoaTen(tenGoc), out var dang))
            return false;
        // A form alias shares the same delegate. Forms have no diacritic-free index, so only exact
        // names reach them.
        _dang[BoDoc.ChuanHoaTen(biDanh)] = dang;
        return true;
    }

    /// <summary>
    /// The first exact name claims a diacritic-free key. A second, different exact name with the
    /// same key sets it to null, and a null key stays null for good. Re-registering the same exact
    /// name leaves the key as it was.
    /// </summary>
    private void GhiChiMucBoDau(string tenChinhXac)
    {
        var boDau = BoDoc.BoDau(tenChinhXac);
        if (!_tenBoDau.TryGetValue(boDau, out var co))
            _tenBoDau[boDau] = tenChinhXac;
        else if (co is not null && !string.Equals(co, tenChinhXac, StringComparison.Ordinal))
            _tenBoDau[boDau] = null; // ambiguous: no longer resolvable without diacritics
    }

    /// <summary>Removes a function; returns <c>false</c> when none was registered under that name.</summary>
    public bool GoHam(string ten) => _ham.Remove(BoDoc.ChuanHoaTen(ten));

    /// <summary>Looks up a function by exact name.</summary>
    public bool ThuLayHam(string ten, out HamDungSan ham) => _ham.TryGetValue(ten, out ham!);

    /// <summary>Looks up a function by name ignoring diacritics; fails when the name is ambiguous.</summary>
    public bool ThuLayHamBoDau(string ten, out HamDungSan ham)
    {
        // Assigned so the out parameter is set when any part of the lookup fails.
        ham = null!;
        return _tenBoDau.TryGetValue(BoDoc.BoDau(ten), out var co)
               && co is not null
               && _ham.TryGetValue(co, out ham!);
    }

    /// <summary>Looks up a special form by exact name.</summary>
    public bool ThuLayDangDacBiet(string ten, out ThucThiDangDacBiet dang) =>
        _dang.TryGetValue(ten, out dang!);

    /// <summary>Names of all registered functions.</summary>
    public IReadOnlyCollection<string> TenHam => _ham.Keys;

    /// <summary>Names of all registered special forms.</summary>
    public IReadOnlyCollection<string> TenDangDacBiet => _dang.Keys;

    /// <summary>Table holding all standard special forms and built-in functions.</summary>
    public static BangHam MacDinh()
    {
        var bang = new BangHam();
        DangDacBiet.DangKyTatCa(bang);
        HamDungSanChuan.DangKyTatCa(bang);
        return bang;
    }
}
