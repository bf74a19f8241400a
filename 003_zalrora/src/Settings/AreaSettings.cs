using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace zalrora.Settings
{
    [Serializable]
    public class AreaSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// The list holds both current and legacy layer names, so drawings made from either
        /// template skip their frame and field layers.
        /// </summary>
        public static readonly string[] DefaultIgnoreLayers =
        [
            // FireCAD template
            "AREA_BOUNDARY", "DEVICE_NUMBER_FIELD", "EMPTY_FIELD", "CIRCUIT_FIELD", "PAGE_TITLE", "ADD_RISER_FIELD", "ADD_RISER_FIELD_NRZ",
            // FireCAD legacy
            "AreaBoundary", "BuildingName_Field", "CircuitField", "AreaCalculationErrorDisplaying", "AddRiserField"
        ];

        private double _gapTolerance = 0;

        /// <summary>
        /// This is a copy so that edits to one instance's array cannot change the shared defaults.
        /// </summary>
        private string[] _ignoreLayers = DefaultIgnoreLayers.ToArray();

        private bool _label = true;

        private bool _labelArea = true;

        private bool _hatch = false;

        private byte _hatchTransparency = 60;

        private double _labelTextHeight = 0;

        /// <summary>
        /// Event for INotifyPropertyChanged
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Creates a new instance of <see cref="AreaSettings"/> with property values copied.
        /// Useful for when the settings are edited but not saved back into the current instance.
        /// </summary>
        /// <returns>New instance with property values from this instance.</returns>
        public AreaSettings DeepCopy()
        {
            // MemberwiseClone also copies the PropertyChanged delegate, so it is cleared to keep
            // the original's subscribers off the copy.
            var areaSettings = (AreaSettings)MemberwiseClone();
            areaSettings.PropertyChanged = null;
            // Only the array needs its own copy. Every other field is a value type or an immutable
            // string.
            areaSettings._ignoreLayers = _ignoreLayers?.ToArray();

            return areaSettings;
        }

        /// <summary>
        /// Gets or sets tolerance level within when distance between segments considered too far to be merged
        /// </summary>
        public double GapTolerance
        {
            get { return _gapTolerance; }
            set { SetField(ref _gapTolerance, value); }
        }

        /// <summary>
        /// Gets or sets list of layers to ignore while creating detection areas
        /// </summary>
        public string[] IgnoreLayers
        {
            get { return _ignoreLayers; }
            set { SetField(ref _ignoreLayers, value); }
        }

        /// <summary>
        /// Gets or sets whether to draw labels or not
        /// </summary>
        public bool Label
        {
            get { return _label; }
            set { SetField(ref _label, value); }
        }

        /// <summary>
        /// Gets or sets whether to show labels for detection areas
        /// </summary>
        public bool LabelArea
        {
            get { return _labelArea; }
            set { SetField(ref _labelArea, value); }
        }

        /// <summary>
        /// Gets or sets whether to draw detection areas as hatch
        /// </summary>
        public bool Hatch
        {
            get { return _hatch; }
            set { SetField(ref _hatch, value); }
        }

        /// <summary>
        /// Gets or sets hatch transparency level
        /// </summary>
        public byte HatchTransparency
        {
            get { return _hatchTransparency; }
            set { SetField(ref _hatchTransparency, value); }
        }

        /// <summary>
        /// Gets or sets label text height
        /// </summary>
        public double LabelTextHeight
        {
            get { return _labelTextHeight; }
            set { SetField(ref _labelTextHeight, value); }
        }

        /// <summary>
        /// Property changed event
        /// </summary>
        /// <param name="propertyName">Name of the property</param>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Updates field value and raised property changed event
        /// </summary>
        /// <typeparam name="T">Type of the field</typeparam>
        /// <param name="field">Field to be updated</param>
        /// <param name="value">Field value</param>
        /// <param name="propertyName">Name of the property</param>
        /// <returns>False if the field value is already equal to the provided value</returns>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // For string[] this comparison is by reference, so assigning a different array with
            // the same contents still raises the event.
            if (Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
