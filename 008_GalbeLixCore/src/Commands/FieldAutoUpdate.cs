using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands;

/// <summary>Tự làm mới field khi mở / lưu / in … theo các bit FIELDEVAL đang bật.</summary>
public static class FieldAutoUpdate
{
    public static int RefreshIfEnabled(CommandContext ctx, FieldUpdateTrigger trigger) => RefreshIfEnabled(ctx, (int)trigger);

    /// <summary>Làm mới mọi field của bản vẽ khi FIELDEVAL có bit <paramref name="bits"/>; trả số field đổi giá trị.</summary>
    public static int RefreshIfEnabled(CommandContext ctx, int bits)
    {
        int eval = ctx.Settings.FieldevalCount is >= 0 and <= 31 ? ctx.Settings.FieldevalCount : 31;
        if ((eval & bits) == 0) return 0;
        var now = DateTime.Now;
        int doi = 0;
        foreach (var f in ctx.Document.Constructs.SelectMany(c => c.Entities).OfType<CadField>())
            if (f.Refresh(ctx.Document, now)) doi++;
        return doi;
    }
}
