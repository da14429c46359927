using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands;

/// <summary>FLATTEN: đưa cao độ Z về 0. Chỉ đoạn thẳng mang Z riêng ở hai đầu; vật khác vốn nằm trong mặt XY.</summary>
public static class EntityFlatten
{
    public static bool IsSupported(Entity e) => e is CadLine;

    /// <summary>Đặt Z về 0; true khi có giá trị đổi.</summary>
    public static bool TryFlattenEntity(Entity e)
    {
        if (e is not CadLine l || (l.StartZ == 0 && l.EndZ == 0)) return false;
        l.StartZ = 0;
        l.EndZ = 0;
        return true;
    }
}
