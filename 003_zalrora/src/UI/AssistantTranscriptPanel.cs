using System.Windows;
using System.Windows.Controls;

namespace zalrora.UI;

/// <summary>
/// A StackPanel that raises ChildrenChanged when a child is added, and when its children are
/// cleared or removed. Additions are caught by the visual-children hook; removals by the collection
/// the panel creates for itself.
/// </summary>
public sealed class AssistantTranscriptPanel : StackPanel
{
    public event Action? ChildrenChanged;

    private void Raise()
    {
        ChildrenChanged?.Invoke();
    }

    protected override void OnVisualChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
    {
        base.OnVisualChildrenChanged(visualAdded, visualRemoved);
        // Only additions raise here; removals raise through the collection, so this check stops a
        // removal from raising twice.
        if (visualAdded is not null)
            Raise();
    }

    protected override UIElementCollection CreateUIElementCollection(FrameworkElement logicalParent)
    {
        return new Notify(this, logicalParent);
    }

    /// <summary>
    /// Each override calls the base first, so handlers see the children already gone.
    /// </summary>
    private sealed class Notify(AssistantTranscriptPanel holder, FrameworkElement logicalParent)
        : UIElementCollection(holder, logicalParent)
    {
        public override void Clear()
        {
            base.Clear();
            holder.Raise();
        }

        public override void Remove(UIElement? element)
        {
            base.Remove(element);
            holder.Raise();
        }

        public override void RemoveAt(int index)
        {
            base.RemoveAt(index);
            holder.Raise();
        }

        public override void RemoveRange(int index, int count)
        {
            base.RemoveRange(index, count);
            holder.Raise();
        }
    }
}
