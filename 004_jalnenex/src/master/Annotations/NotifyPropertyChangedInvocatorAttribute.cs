using System;

namespace jalnenex.master.Annotations
{
    /// <summary>
    /// Marks the method that raises PropertyChanged in a class implementing INotifyPropertyChanged,
    /// for code-analysis tools. It has no effect at run time.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
        public NotifyPropertyChangedInvocatorAttribute()
        {
        }

        public NotifyPropertyChangedInvocatorAttribute(string parameterName)
        {
            ParameterName = parameterName;
        }

        public string ParameterName { get; }
    }
}
