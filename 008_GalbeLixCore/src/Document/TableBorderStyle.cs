using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Document
{
    /// <summary>Một đường viền của phạm vi ô — xem <see cref="TableBorderSide"/>.</summary>
    public sealed class TableBorderStyle
    {
        public bool Visible { get; set; } = true;

        /// <summary>Chỉ số màu ACI — cùng dải con số như mọi màu khác trong bản vẽ.</summary>
        public int ColorIndex { get; set; }

        /// <summary>Bề dày nét, đơn vị mm.</summary>
        public double LineWeightMm { get; set; }

        /// <summary>
        /// Clone and CopyFrom copy the same three fields; a new field must be added to both.
        /// </summary>
        public TableBorderStyle Clone() => new TableBorderStyle { Visible = Visible, ColorIndex = ColorIndex, LineWeightMm = LineWeightMm };

        public void CopyFrom(TableBorderStyle o)
        {
            Visible = o.Visible;
            ColorIndex = o.ColorIndex;
            LineWeightMm = o.LineWeightMm;
        }
    }
}
