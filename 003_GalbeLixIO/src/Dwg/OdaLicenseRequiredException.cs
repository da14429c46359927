using System;

namespace GalbeLix.IO.Dwg
{
    /// <summary>
    /// Được ném khi thao tác DWG closed cần license ODA nhưng license không tồn tại / không hợp lệ.
    /// </summary>
    public sealed class OdaLicenseRequiredException : Exception
    {
        /// <summary>
        /// The message is passed unchanged to the base Exception, so callers see exactly the text
        /// given here.
        /// </summary>
        public OdaLicenseRequiredException(string message) : base(message) { }
    }
}
