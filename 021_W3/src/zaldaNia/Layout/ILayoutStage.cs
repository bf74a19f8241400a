using zaldaNia.Annotations;
namespace zaldaNia.Layout
{
    /// <summary>
    /// A stage is a special kind of layout algorithm that is applied before/after a
    /// <see cref="T:zaldaNia.Layout.ILayoutAlgorithm" />. A stage is able to prepare the graph layout algorithm and
    /// post-process the layout results. It is possible to nest stages by setting the
    ///         <see cref="P:zaldaNia.Layout.ILayoutStage.CoreLayout" /> (which can also be a stage) as                  a
    /// delegate. You can think of stages as layout algorithms that perform their actions before/after the core
    /// algorithm.
    /// <para>
    /// Before the stage is applied to a graph, it is important to <b>set</b> the
    /// delegate algorithm. That is the <see cref="T:zaldaNia.Layout.ILayoutAlgorithm" /> that is called by the stage.
    /// </para>
    /// </summary>
    public interface ILayoutStage : ILayoutAlgorithm
    {
        /// <summary>
        /// Specifies the layout algorithm to apply via <c>this</c>
        /// stage.
        /// <para>
        /// In other words, the core layout is executed after this stage has prepared the layout process.
        /// </para>
        /// <para>
        /// Failing to supply a core layout will leave the graph unchanged in the default configuration, but the
        /// stage may have side effects on the graph. Some stages may replace the core layout algorithm with another
        /// algorithm instance if deemed appropriate.
        /// </para>
        /// </summary>
        [CanBeNull]
        ILayoutAlgorithm CoreLayout { get; set; }
        /// <summary>
        /// This specifies whether the currently set stage can be applied via
        /// <see cref="M:zaldaNia.Layout.ILayoutAlgorithm.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph)" />
        /// or not.
        /// <para>
        /// If the stage is disabled, its <see cref="P:zaldaNia.Layout.ILayoutStage.CoreLayout" /> will be directly
        /// applied during the next layout run.
        /// </para>
        /// <para>
        /// The default value is <see langword="true" />.
        /// </para>
        /// </summary>
        /// <value>
        /// True, if it is possible to call <seealso cref="M:zaldaNia.Layout.ILayoutAlgorithm.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph)" />
        /// .
        /// </value>
        bool Enabled { get; set; }
    }
}
