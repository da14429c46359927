/*
 * Describes one level: a fresh Guid id, a default name, elevation, height, slab thickness and a
 * cut plane defaulting to 1200.
 */
using System.Text.Json.Serialization;

namespace GalbeLix.Core.Document
{
    public sealed class Level
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public string Name { get; set; } = "Tầng 1";

        public double ElevationMm { get; set; }

        public double HeightMm { get; set; }

        public double SlabThicknessMm { get; set; }

        /// <summary>
        /// Stays Guid.Empty until assigned.
        /// </summary>
        public Guid ConstructId { get; set; }

        public double CutPlaneMm { get; set; } = 1200;
    }
}
