/*
 * Holds one title-block field: its placeholder name, display label, category, include flag,
 * current value, position and whether it carries to the next page. Every setter goes through
 * SetField, which writes the backing field and raises PropertyChanged only when the value actually
 * differs, so bound views refresh once per real change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace zalrora.Settings
{
    [Serializable]
    public class TitleBlockProperty : INotifyPropertyChanged
    {
        private string _propertyName;
        private string _displayName;
        private bool _isIncluded;
        private string _category;
        private string _currentValue;
        private string _position;
        private bool _isToNextPage;

        /// <summary>
        /// Leaves every string null and every flag false; DeepCopy and the default list in
        /// TitleBlockSettings rely on this parameterless constructor plus object initializers.
        /// </summary>
        public TitleBlockProperty()
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string PropertyName
        {
            get => _propertyName;
            // The name is passed as a literal rather than filled in by CallerMemberName, so it
            // must match the property name exactly or listeners will watch the wrong key.
            set => SetField(ref _propertyName, value, "PropertyName");
        }

        public string DisplayName
        {
            get => _displayName;
            set => SetField(ref _displayName, value, "DisplayName");
        }

        public bool IsIncluded
        {
            get => _isIncluded;
            set => SetField(ref _isIncluded, value, "IsIncluded");
        }

        public string Category
        {
            get => _category;
            set => SetField(ref _category, value, "Category");
        }

        public string CurrentValue
        {
            get => _currentValue;
            set => SetField(ref _currentValue, value, "CurrentValue");
        }

        /// <summary>The corner (or centre) of the title block the field is shown in.</summary>
        public string Position
        {
            get => _position;
            set => SetField(ref _position, value, "Position");
        }

        /// <summary>Whether the field is carried on to the next page.</summary>
        public bool IsToNextPage
        {
            get => _isToNextPage;
            set => SetField(ref _isToNextPage, value, "IsToNextPage");
        }

        public TitleBlockProperty DeepCopy()
        {
            // Builds a fresh instance through the public setters; the new object has no
            // subscribers yet, so the initializer raises no events anyone hears, and the strings
            // can be shared because they are immutable.
            return new TitleBlockProperty
            {
                PropertyName = this.PropertyName,
                DisplayName = this.DisplayName,
                IsIncluded = this.IsIncluded,
                Category = this.Category,
                CurrentValue = this.CurrentValue,
                Position = this.Position,
                IsToNextPage = this.IsToNextPage
            };
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Uses the type's default equality, so for strings this is an ordinal value
            // comparison: assigning "A" over "A" returns false and raises nothing.
            if (EqualityComparer<T>.Default.Equals(field, value))
        {
                return false;
        }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
