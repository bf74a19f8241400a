using System.Windows;
using System.Windows.Controls;
using zalrora.Runtime;

namespace zalrora.UI
{
    /// <summary>
    /// Style selector for item style based on capacity limits
    /// </summary>
    public class CircuitLimitsItemStyleSelector : StyleSelector
    {
        // Default style for items without capacity limits
        public Style Default { get; set; }
        
        // Style applied when load exceeds capacity limit
        public Style ExceedsLimit { get; set; }
        
        // Style applied when load is within capacity limits
        public Style WithinLimits { get; set; }
        
        // Style applied when load exceeds threshold percentage but is still within capacity
        public Style ExceedsThreshold { get; set; }
        
        public CircuitLimitsItemStyleSelector()
        {
        }
        
        /// <summary>
        /// Returns Default for null items, items of other types and items without a capacity limit.
        /// </summary>
        public override Style SelectStyle(object item, DependencyObject container)
        {
            // Any exception while reading the item's flags is swallowed so a bad row still
            // renders, falling through to Default below.
            try
            {
                if (item == null)
                    return Default;
                    
                // Get the CircuitLimitsSummaryItem from the item
                if (item is CircuitLimitsSummaryItem data)
                {
                    // If limits are available, use limit-based styling
                    if (data.LimitCapacity.HasValue)
                    {
                        // Check if exceeds capacity limit first (highest priority)
                        if (data.ExceedsLimit)
                        {
                            // Over-limit wins even if the threshold flag is also set, so the order
                            // of these checks decides the style.
                            return ExceedsLimit;
                        }
                        // Then check if exceeds threshold percentage
                        else if (data.ExceedsThresholdPercentage)
                        {
                            return ExceedsThreshold;
                        }
                        else
                        {
                            return WithinLimits;
                        }
                    }
                    // If no limits available, use default styling
                    return Default;
                }
            }
            catch
            {
                // Ignore errors in style selection
            }
            
            // Reached for items of any other type and after a caught exception; may be null if
            // Default was never set.
            return Default;
        }
    }
}
