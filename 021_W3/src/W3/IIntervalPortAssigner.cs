namespace W3
{
    /// <summary>Assigns ports within an interval.</summary>
    internal interface IIntervalPortAssigner
    {
        /// <summary>
        /// Both the port distribution and the interval are annotated as not null.
        /// </summary>
        void AssignPorts([zaldaNia.Annotations.NotNull] o7v1 portDistribution, [zaldaNia.Annotations.NotNull] NumberLineInterval interval);
    }
}
