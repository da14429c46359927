namespace GalbeLix.Core.Commands;

/// <summary>-RENAME trên dòng lệnh: đổi tên khối hay lớp.</summary>
public enum RenameKind
{
    Block,
    Layer,
}
