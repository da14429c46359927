using GalbeLix.Aec.Styles;
using GalbeLix.Core.Commands;

namespace GalbeLix.Aec.Commands;

/// <summary>Đăng ký lệnh lớp tường và mẫu tường.</summary>
public static class WallLayerBootstrap
{
    public static void Register(CommandEngine engine, StyleLibrary? styles = null)
    {
        // With no library passed, the shared AecCommandBootstrap.Styles is used; the commands
        // capture this one instance.
        var thuVien = styles ?? AecCommandBootstrap.Styles;
        engine.RegisterMany(new[] { "WALLLAYER", "WALLLAYERS", "WLA" }, () => new WallLayerCommand(thuVien));
        engine.RegisterMany(new[] { "WALLPRESET", "WALLPRESETS" }, () => new WallPresetCommand(thuVien));
    }

    /// <summary>Nạp mẫu tường Việt + vật liệu built-in.</summary>
    public static int NapBoDungSanChoPhien(StyleLibrary styles)
    {
        // Returns only the preset count from the merge; the material merge result is not counted.
        int n = styles.MergeVietnamWallPresets();
        styles.Materials.MergeBuiltIn();
        return n;
    }
}
