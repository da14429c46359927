using GalbeLix.Core.Assist;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// QSELECT request — filtered selection (entity kind, property, operator, value; apply to selection, exclude, append).
    /// </summary>
    public sealed class QSelectRequest
    {
        /// <summary>
        /// When true the filter is meant to run over the current selection rather than the whole
        /// drawing; only the data is held here.
        /// </summary>
        public bool ApplyToSelection { get; set; }
        public QSelectEntityKind Kind { get; set; }
        public QSelectProperty Property { get; set; }
        public QSelectOperator Operator { get; set; }
        public string Value { get; set; } = "";
        public bool Exclude { get; set; }
        public bool Append { get; set; }
    }
}
