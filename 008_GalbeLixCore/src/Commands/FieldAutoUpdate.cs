using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands;

/// <summary>Làm mới mọi FIELD của tài liệu khi sự kiện <paramref name="trigger"/> có bit bật trong FIELDEVAL.</summary>
public static class FieldAutoUpdate
{
    /// <summary>Trả số field đổi giá trị; không ghi bước hoàn tác (như khi lưu/in).</summary>
    public static int RefreshIfEnabled(CommandContext ctx, int trigger)
    {
        if ((ctx.Settings.FieldevalCount & trigger) == 0) return 0;
        var now = DateTime.Now;
        int doi = 0;
        foreach (var f in ctx.Document.Constructs.SelectMany(c => c.Entities).OfType<CadField>())
            if (f.Refresh(ctx.Document, now)) doi++;
        if (doi > 0) ctx.Redraw();
        return doi;
    }
}
