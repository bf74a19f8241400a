using System;
using zaldaNia.Annotations;

namespace zaldaNia.Layout.Graph
{
    /// <summary>
    /// Thrown if the associated layout algorithm was aborted from outside.
    /// </summary>
    [Serializable()]
    public sealed class AlgorithmAbortedException : Exception
    {
        /// <summary>
        /// Creates an AlgorithmAbortedException
        /// </summary>
        /// <param name="msg">The message</param>
        public AlgorithmAbortedException([CanBeNull] string msg)
            : base(msg)
        {
        }

        /// <summary>
        /// Creates an AlgorithmAbortedException with an empty message
        /// </summary>
        public AlgorithmAbortedException()
            : this(string.Empty)
        {
        }
    }
}
