namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// TRIM. The direction engine is shared with EXTEND via TrimExtendCommandBase;
    /// this class supplies the TRIM half of the mapping: cut by default, shift inverts
    /// to extend, the letter option is T, the edge noun is "cutting edge", and Erase
    /// is available.
    /// </summary>
    public sealed class TrimCommand : TrimExtendCommandBase
    {
        public override string Name => "TRIM";

        /// <summary>
        /// With no shift, TRIM cuts; holding shift extends.
        /// </summary>
        protected override bool TrimsByDefault => true;
        /// <summary>
        /// The letter is offered only in quick mode, where it reopens cutting-edge selection.
        /// </summary>
        protected override string EdgeLetter => "T";
        protected override string EdgeLabel => "cạnh cắt";
        protected override bool HasErase => true;
    }
}
