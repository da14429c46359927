namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// EXTEND. The direction engine is shared with TRIM via TrimExtendCommandBase;
    /// this class supplies the EXTEND half of the mapping: extend by default, shift
    /// inverts to cut, the letter option is B, the edge noun is "boundary edge", and
    /// Erase is not available.
    /// </summary>
    public sealed class ExtendCommand : TrimExtendCommandBase
    {
        public override string Name => "EXTEND";

        /// <summary>
        /// With no shift, EXTEND lengthens; holding shift cuts instead.
        /// </summary>
        protected override bool TrimsByDefault => false;
        protected override string EdgeLetter => "B";
        protected override string EdgeLabel => "cạnh biên";
        /// <summary>
        /// Without this flag, R is not offered at the main prompt and is not recognised as an
        /// option.
        /// </summary>
        protected override bool HasErase => false;
    }
}
