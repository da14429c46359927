using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Document
{
    /// <summary>
    /// Tọa độ địa lý (vĩ độ, kinh độ, hướng bắc): ghi vào <see cref="DraftingSettings"/> và đồng bộ
    /// <see cref="ProjectDocument.GeoLocation"/>. Đặt vĩ độ hoặc kinh độ thì <c>GeoLocation.IsSet</c> thành true.
    /// </summary>
    public static class ToaDoDiaLy
    {
        /// <param name="doc">project hiện tại.</param>
        /// <param name="settings">drafting settings của project.</param>
        /// <param name="viDo">vĩ độ.</param>
        public static void DatViDo(ProjectDocument doc, DraftingSettings settings, double viDo)
        { settings.LatitudeValue = viDo; doc.GeoLocation.Latitude = viDo; doc.GeoLocation.IsSet = true; }

        /// <param name="doc">project hiện tại.</param>
        /// <param name="settings">drafting settings của project.</param>
        /// <param name="kinhDo">kinh độ.</param>
        public static void DatKinhDo(ProjectDocument doc, DraftingSettings settings, double kinhDo)
        { settings.LongitudeValue = kinhDo; doc.GeoLocation.Longitude = kinhDo; doc.GeoLocation.IsSet = true; }

        /// <param name="doc">project hiện tại.</param>
        /// <param name="settings">drafting settings của project.</param>
        /// <param name="huongBac">hướng bắc.</param>
        public static void DatHuongBac(ProjectDocument doc, DraftingSettings settings, double huongBac)
        { settings.NorthdirectionValue = huongBac; }
    }
}
