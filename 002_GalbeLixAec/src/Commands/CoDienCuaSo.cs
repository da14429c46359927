/*
 * Describes an editable entity property as data: a TruongCoDien pairs a KieuTruongCoDien kind with
 * delegates that read, parse against LuaChonCoDien options, check, write and list related
 * entities, and DongCoDien carries one field with its current text and options.
 */
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;

namespace GalbeLix.Aec.Commands;

public enum KieuTruongCoDien
{
    KyTu,
    SoEvrofen,
    SoThuc,
    Co,
    LuaChon
}

public sealed record LuaChonCoDien(string GiaTri, string KhoaNhan, string NhanViet);

public sealed class TruongCoDien
{
    public required string Ma { get; init; }
    public required string KhoaNhan { get; init; }
    public required string NhanViet { get; init; }
    public required KieuTruongCoDien Kieu { get; init; }
    public bool ChoTrong { get; init; }

    /// <summary>
    /// These delegates default to null!, so each one must be set in the initializer before it is
    /// called, or the call throws a NullReferenceException.
    /// </summary>
    internal Func<ProjectDocument, Entity, string> Doc { get; init; } = null!;
    internal Func<string, IReadOnlyList<LuaChonCoDien>, (object? GiaTri, string Loi)> Phan { get; init; } = null!;
    internal Func<ProjectDocument, Entity, object?, string> Soat { get; init; } = null!;
    internal Action<CommandContext, Entity, object?> Ghi { get; init; } = null!;
    internal Func<CommandContext, Entity, IEnumerable<Entity>> VatKem { get; init; } = null!;
    internal Func<ProjectDocument, IReadOnlyList<LuaChonCoDien>> CacLuaChon { get; init; } = null!;
}

public sealed record DongCoDien(TruongCoDien Truong, string GiaTri, IReadOnlyList<LuaChonCoDien> LuaChon);

public readonly record struct KetQuaSuaCoDien(bool DaDoi, string Loi);
