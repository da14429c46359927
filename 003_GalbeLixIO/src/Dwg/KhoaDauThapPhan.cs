using System.Globalization;

namespace GalbeLix.IO.Dwg
{
    /// <summary>
    /// Giải pháp cho sự cố «Input string was not in a correct format» khi ghi DXF trên
    /// các máy có culture không dùng «.» làm dấu thập phân.
    /// Các hàm dưới đây tạm đặt <see cref="CultureInfo.InvariantCulture"/> cho
    /// <see cref="CultureInfo.CurrentCulture"/> trong lúc chạy callback, để số được định dạng theo hệ «.»,
    /// rồi khôi phục culture cũ.
    /// </summary>
    public static class KhoaDauThapPhan
    {
        /// <summary>
        /// Chạy callback (thường là chuỗi gọi <c>CadDocument.Save</c>) trong một trạng thái
        /// mà <see cref="CultureInfo.CurrentCulture"/> được gán tạm thời thành Invariant.
        /// Hàm void (Action).
        /// </summary>
        /// <param name="ghi">Lệnh ghi. Nếu có lỗi, ngoại lệ vẫn lan ra nhưng culture vẫn được khôi phục qua finally.</param>
        public static void Ghi(System.Action ghi)
        {
            // The caller's culture is captured before the override so the finally block can put
            // back exactly what was there, even when it was already invariant.
            var truoc = CultureInfo.CurrentCulture;
            // CurrentCulture applies to the current thread only, so only formatting and parsing
            // done by this thread inside the callback uses '.' decimals.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // The override must sit just before try: nothing that could throw runs between
            // changing the culture and the protected region.
            try
            {
                // The callback runs synchronously here. The culture is restored as soon as it
                // returns, so work it leaves running in the background is not covered.
                ghi();
            }
            finally
            {
                // This runs on both normal return and exception, so a failed write never leaves
                // the thread stuck on the invariant culture. The exception still propagates
                // afterwards.
                CultureInfo.CurrentCulture = truoc;
            }
        }

        /// <summary>
        /// Cùng khuôn với <see cref="Ghi"/> nhưng dành cho hàm trả giá trị.
        /// Ghi đè CurrentCulture sang Invariant trong lúc thực hiện, rồi khôi phục.
        /// </summary>
        public static T Ghi<T>(System.Func<T> ghi)
        {
            // This is the same capture as in the void overload; keep both overloads in step if the
            // restore logic changes.
            var truoc = CultureInfo.CurrentCulture;
            // Any number parsed or formatted inside the callback, for example 1.5 rather than 1,5,
            // uses the invariant culture.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                // The return value is computed before the finally block runs, so the result is
                // produced entirely under the invariant culture and then returned after the
                // restore.
                return ghi();
            }
            finally
            {
                // The culture is restored even when the function throws, matching the void
                // overload.
                CultureInfo.CurrentCulture = truoc;
            }
        }
    }
}
