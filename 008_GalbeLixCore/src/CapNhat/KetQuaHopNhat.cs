/*
 * Result record that carries merged content, a flag and a note.
 */
namespace GalbeLix.Core.CapNhat;

public sealed record KetQuaHopNhat(byte[] NoiDung, bool KhachCoSua, string GhiChu);
