using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace zalrora.Settings
{
    /// <summary>
    /// Per-project Phase-6 submittal package settings: which document sections
    /// (coverage reports) are included, the cover/TOC pages, the spec-style
    /// device ordering, and Master Template CSFM sheets.
    /// </summary>
    [Serializable]
    public class SubmittalSettings : INotifyPropertyChanged
    {
        private string? _customCoverPath;
        private bool _includeTitlePage = true;
        private bool _includeTableOfContents = true;
        private bool _includeCountsLine = true;
        private bool _includeCsfmSheets = true;
        private bool _openWhenComplete = true;
        private bool _includeBasisOfDesign = true;
        private bool _markPreliminary;

        /// <summary>The red stamp applied to every final-document cover (title + CSFM A0.1) while a project is still a draft.</summary>
        public const string PreliminaryMark = "PRELIMINARY – NOT FOR CONSTRUCTION";

        /// <summary>Run the Basis of Design responsibility review during the pack and include its summary on the front matter.</summary>
        public bool IncludeBasisOfDesign
        {
            get => _includeBasisOfDesign;
            set
            {
                // Equal values return early so bindings and dirty tracking only see real changes.
                // The same guard is used by every setter below.
                if (value == _includeBasisOfDesign) return;
                _includeBasisOfDesign = value;
                OnPropertyChanged();
            }
        }

        /// <summary>Apply <see cref="PreliminaryMark"/> to the submittal cover and the Master CSFM cover A0.1, so a pack issued early in design reads as a draft.</summary>
        public bool MarkPreliminary
        {
            // Defaults to false, so the cover carries no draft stamp unless the user opts in.
            get => _markPreliminary;
            set
            {
                if (value == _markPreliminary) return;
                _markPreliminary = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Reports to include, in the package's section order, as
        /// <c>SubmittalSchedule.Id</c> values. Schedules not listed are
        /// excluded; bookmark order follows this list.
        /// </summary>
        [XmlArray(nameof(IncludedReports))]
        [XmlArrayItem("Report")]
        public List<string> IncludedReports { get; set; } = new List<string>();

        /// <summary>
        /// Custom device order for devices spec sections (CSFM layout order by
        /// default). Each entry is a <c>DeviceId</c>; ids absent from this list
        /// follow in the default order.
        /// </summary>
        [XmlArray(nameof(PartOrder))]
        [XmlArrayItem("DeviceId")]
        public List<string> PartOrder { get; set; } = new List<string>();

        /// <summary>Optional user cover PDF appended before the generated title page.</summary>
        public string? CustomCoverPath
        {
            get => _customCoverPath;
            set
            {
                // Ordinal comparison, so a path that differs only in letter case counts as a
                // change and raises PropertyChanged.
                if (string.Equals(value, _customCoverPath, StringComparison.Ordinal)) return;
                _customCoverPath = value;
                OnPropertyChanged();
            }
        }

        /// <summary>Include the generated title page as the package cover.</summary>
        public bool IncludeTitlePage
        {
            get => _includeTitlePage;
            set
            {
                if (value == _includeTitlePage) return;
                _includeTitlePage = value;
                OnPropertyChanged();
            }
        }

        /// <summary>Include the generated table-of-contents page.</summary>
        public bool IncludeTableOfContents
        {
            get => _includeTableOfContents;
            set
            {
                if (value == _includeTableOfContents) return;
                _includeTableOfContents = value;
                OnPropertyChanged();
            }
        }

        /// <summary>Show a "This package contains N sheets and M pages of specifications and reports." counts line under the title block.</summary>
        public bool IncludeCountsLine
        {
            get => _includeCountsLine;
            set
            {
                if (value == _includeCountsLine) return;
                _includeCountsLine = value;
                OnPropertyChanged();
            }
        }

        /// <summary>Copy the discipline's Master Template CSFM drawing sheets into the package.</summary>
        public bool IncludeCsfmSheets
        {
            get => _includeCsfmSheets;
            set
            {
                if (value == _includeCsfmSheets) return;
                _includeCsfmSheets = value;
                OnPropertyChanged();
            }
        }

        /// <summary>Open the assembled package when generation completes.</summary>
        public bool OpenWhenComplete
        {
            get => _openWhenComplete;
            set
            {
                if (value == _openWhenComplete) return;
                _openWhenComplete = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Not serialized by XmlSerializer, which ignores events. DeepCopy clears it on the copy.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Returns an independent copy that a dialog can edit and then discard. The two lists are
        /// copied into new lists so edits to the copy never reach this instance. The strings
        /// themselves are shared, which is harmless because they are immutable. Scalar fields come
        /// across through MemberwiseClone.
        /// </summary>
        public SubmittalSettings DeepCopy()
        {
            var copy = (SubmittalSettings)MemberwiseClone();
            copy.PropertyChanged = null; // don't carry subscribers into the copy
            // A null list, for example one left null after deserialization, becomes an empty list
            // in the copy, so consumers can enumerate it without a null check.
            copy.IncludedReports = new List<string>(IncludedReports ?? new List<string>());
            copy.PartOrder = new List<string>(PartOrder ?? new List<string>());
            return copy;
        }

        /// <summary>
        /// CallerMemberName fills in the property's name, so setters call this with no argument.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
