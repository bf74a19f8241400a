namespace W3
{
    /// <summary>
    /// eNwL returns an int value, and ENDR works on a VXuM context.
    /// </summary>
    internal interface IArrangementConstraint
    {
        void ENDR(VXuM context);

        [System.Runtime.CompilerServices.SpecialName]
        int eNwL();
    }
}
