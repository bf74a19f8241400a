namespace W3
{
    /// <summary>
    /// eNwL returns an int value, and ENDR works on a ConstraintLayouter context.
    /// </summary>
    internal interface IArrangementConstraint
    {
        void ENDR(ConstraintLayouter context);

        [System.Runtime.CompilerServices.SpecialName]
        int eNwL();
    }
}
