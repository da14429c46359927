using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    // Vị trí phát hiện tại của một macro, cùng độ dời base point.
    public sealed class ActionMacroPlayback
    {
        /// <summary>
        /// Set only at creation; a playback always refers to one macro.
        /// </summary>
        public required ActionMacro Macro { get; init; }

        /// <summary>
        /// Index of the next step to run. It is advanced before the step runs, so after a stop it
        /// points past the stopping step.
        /// </summary>
        public int NextIndex { get; set; }

        /// <summary>
        /// Added to every recorded point from the last base point on; it stays 0,0 if no new base
        /// point is given.
        /// </summary>
        public double OffsetX { get; set; }

        public double OffsetY { get; set; }

        /// <summary>
        /// True only while stopped at a base point step. It decides whether the Resume answer is
        /// read as a coordinate.
        /// </summary>
        public bool WaitingBasePoint { get; set; }

        public double RecordedBaseX { get; set; }

        public double RecordedBaseY { get; set; }

        public string PausePrompt { get; set; } = "";
    }
}
