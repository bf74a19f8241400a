/*
 * Keeps the list of title-block fields a user can switch on, plus an all-caps flag, and raises
 * change notifications for both. A new instance starts from the built-in default list. On XML load
 * the persisted array passes through MergeWithDefaults, which keeps the saved choices and order,
 * refreshes labels and categories from the defaults and appends any default field the file lacks.
 * Callers read the result through GetIncludedProperties and GetPropertiesByCategory, and DeepCopy
 * gives an editable snapshot whose items and subscribers stay separate from the original.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace zalrora.Settings
{
    [Serializable]
    public class TitleBlockSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing store for AvailableProperties; replacing it raises a change, but adding to or
        /// editing items inside it does not, so those edits reach listeners only through the
        /// collection's own events and each item's PropertyChanged.
        /// </summary>
        private ObservableCollection<TitleBlockProperty> _availableProperties;
        private bool _allCaps = false;  // Auto-populate all title block fields in ALL CAPS.

        /// <summary>
        /// Going through the property setter means the "AvailableProperties" event fires here, but
        /// no handler can be attached yet, so nothing hears it.
        /// </summary>
        public TitleBlockSettings()
        {
            // Initialize with default properties
            AvailableProperties = CreateDefaultProperties();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Returns a new collection of new items on every call, so the caller may mutate or hand
        /// out the result without touching any other instance; MergeWithDefaults depends on this
        /// because it appends these objects directly into its result.
        /// </summary>
        public static ObservableCollection<TitleBlockProperty> CreateDefaultProperties()
        {
            // Placeholder names are unique, which lets MergeWithDefaults build its lookup
            // dictionary without a duplicate-key exception; only the project name, project number
            // and the first revision row's number and description start included.
            var properties = new ObservableCollection<TitleBlockProperty>
            {
                new TitleBlockProperty { PropertyName = "$PROJECT_NAME", DisplayName = "Project Name", IsIncluded = true, Category = "Project Details" },
                new TitleBlockProperty { PropertyName = "$PROJECT_NUMBER", DisplayName = "Project Number", IsIncluded = true, Category = "Project Details" },
                new TitleBlockProperty { PropertyName = "$PROJECT_AREA", DisplayName = "Project Area", IsIncluded = false, Category = "Project Details" },
                new TitleBlockProperty { PropertyName = "$PROJECT_DESCRIPTION", DisplayName = "Project Description", IsIncluded = false, Category = "Project Details" },
                new TitleBlockProperty { PropertyName = "$PROJECT_NOTES", DisplayName = "Project Notes", IsIncluded = false, Category = "Project Details" },
                new TitleBlockProperty { PropertyName = "$PROJECT_START_DATE", DisplayName = "Project Start Date", IsIncluded = false, Category = "Project Details" },
                new TitleBlockProperty { PropertyName = "$PROJECT_CLOSE_DATE", DisplayName = "Project Close Date", IsIncluded = false, Category = "Project Details" },
                new TitleBlockProperty { PropertyName = "$PROJECT_DATE", DisplayName = "Project Date", IsIncluded = false, Category = "Project Details" },
                new TitleBlockProperty { PropertyName = "$PROJECT_DATE_2", DisplayName = "Project Date 2", IsIncluded = false, Category = "Project Details" },
                new TitleBlockProperty { PropertyName = "$PROJECT_DATE_LABEL", DisplayName = "Project Date Label", IsIncluded = false, Category = "Project Details" },
                new TitleBlockProperty { PropertyName = "$PROJECT_REVISION_ROW1_NUMBER", DisplayName = "Revision 1 Number", IsIncluded = true, Category = "Project Details" },
                new TitleBlockProperty { PropertyName = "$PROJECT_REVISION_ROW1_LABEL", DisplayName = "Revision 1 Description", IsIncluded = true, Category = "Project Details" },
                new TitleBlockProperty { PropertyName = "$PROJECT_REVISION_ROW1_DATE", DisplayName = "Revision 1 Date", IsIncluded = false, Category = "Project Details" },
                new TitleBlockProperty { PropertyName = "$PROJECT_REVISION_ROW2_NUMBER", DisplayName = "Revision 2 Number", IsIncluded = false, Category = "Project Details" },
                new TitleBlockProperty { PropertyName = "$PROJECT_REVISION_ROW2_LABEL", DisplayName = "Revision 2 Description", IsIncluded = false, Category = "Project Details" },
                new TitleBlockProperty { PropertyName = "$PROJECT_REVISION_ROW2_DATE", DisplayName = "Revision 2 Date", IsIncluded = false, Category = "Project Details" },
                new TitleBlockProperty { PropertyName = "$PROJECT_REVISION_ROW3_NUMBER", DisplayName = "Revision 3 Number", IsIncluded = false, Category = "Project Details" },
                new TitleBlockProperty { PropertyName = "$PROJECT_REVISION_ROW3_LABEL", DisplayName = "Revision 3 Description", IsIncluded = false, Category = "Project Details" },
                new TitleBlockProperty { PropertyName = "$PROJECT_REVISION_ROW3_DATE", DisplayName = "Revision 3 Date", IsIncluded = false, Category = "Project Details" },
                new TitleBlockProperty { PropertyName = "$PROJECT_REVISION_ROW4_NUMBER", DisplayName = "Revision 4 Number", IsIncluded = false, Category = "Project Details" },
                new TitleBlockProperty { PropertyName = "$PROJECT_REVISION_ROW4_LABEL", DisplayName = "Revision 4 Description", IsIncluded = false, Category = "Project Details" },
                new TitleBlockProperty { PropertyName = "$PROJECT_REVISION_ROW4_DATE", DisplayName = "Revision 4 Date", IsIncluded = false, Category = "Project Details" },
                new TitleBlockProperty { PropertyName = "$PROJECT_MANAGER", DisplayName = "Project Manager", IsIncluded = false, Category = "Project Contacts" },
                new TitleBlockProperty { PropertyName = "$PROJECT_MANAGER_TYPE", DisplayName = "Project Manager Type", IsIncluded = false, Category = "Project Contacts" },
                new TitleBlockProperty { PropertyName = "$PROJECT_ENGINEER", DisplayName = "Main Engineer", IsIncluded = false, Category = "Project Contacts" },
                new TitleBlockProperty { PropertyName = "$PROJECT_ENGINEER_CONTACT_NAME", DisplayName = "Main Engineer Contact Name", IsIncluded = false, Category = "Project Contacts" },
                new TitleBlockProperty { PropertyName = "$PROJECT_ENGINEER_ADDRESS_1", DisplayName = "Main Engineer Address 1", IsIncluded = false, Category = "Project Contacts" },
                new TitleBlockProperty { PropertyName = "$PROJECT_ENGINEER_ADDRESS_2", DisplayName = "Main Engineer Address 2", IsIncluded = false, Category = "Project Contacts" },
                new TitleBlockProperty { PropertyName = "$PROJECT_CLIENT", DisplayName = "Client", IsIncluded = false, Category = "Project Contacts" },
                new TitleBlockProperty { PropertyName = "$PROJECT_CLIENT_CONTACT_NAME", DisplayName = "Client Contact Name", IsIncluded = false, Category = "Project Contacts" },
                new TitleBlockProperty { PropertyName = "$PROJECT_CLIENT_ADDRESS_1", DisplayName = "Client Address 1", IsIncluded = false, Category = "Project Contacts" },
                new TitleBlockProperty { PropertyName = "$PROJECT_CLIENT_ADDRESS_2", DisplayName = "Client Address 2", IsIncluded = false, Category = "Project Contacts" },
                new TitleBlockProperty { PropertyName = "$PROJECT_CONTACTOR", DisplayName = "Main Contractor", IsIncluded = false, Category = "Project Contacts" },
                new TitleBlockProperty { PropertyName = "$PROJECT_CONTACTOR_CONTACT_NAME", DisplayName = "Main Contractor Contact Name", IsIncluded = false, Category = "Project Contacts" },
                new TitleBlockProperty { PropertyName = "$PROJECT_CONTACTOR_ADDRESS_1", DisplayName = "Main Contractor Address 1", IsIncluded = false, Category = "Project Contacts" },
                new TitleBlockProperty { PropertyName = "$PROJECT_CONTACTOR_ADDRESS_2", DisplayName = "Main Contractor Address 2", IsIncluded = false, Category = "Project Contacts" },
                new TitleBlockProperty { PropertyName = "$PROJECT_CONSULTANT", DisplayName = "Consultant", IsIncluded = false, Category = "Project Contacts" },
                new TitleBlockProperty { PropertyName = "$PROJECT_CONSULTANT_CONTACT_NAME", DisplayName = "Consultant Contact Name", IsIncluded = false, Category = "Project Contacts" },
                new TitleBlockProperty { PropertyName = "$PROJECT_CONSULTANT_ADDRESS_1", DisplayName = "Consultant Address 1", IsIncluded = false, Category = "Project Contacts" },
                new TitleBlockProperty { PropertyName = "$PROJECT_CONSULTANT_ADDRESS_2", DisplayName = "Consultant Address 2", IsIncluded = false, Category = "Project Contacts" },
                new TitleBlockProperty { PropertyName = "$PROJECT_AUTHOR", DisplayName = "Author", IsIncluded = false, Category = "Project Author" },
                new TitleBlockProperty { PropertyName = "$PROJECT_CHECKED_BY", DisplayName = "Checker", IsIncluded = false, Category = "Project Author" },
                new TitleBlockProperty { PropertyName = "$FILE_VIEWS_NUMBER", DisplayName = "File View Number", IsIncluded = false, Category = "File Views" },
                new TitleBlockProperty { PropertyName = "$FILE_VIEWS_TITLE", DisplayName = "File View Title", IsIncluded = false, Category = "File Views" },
                new TitleBlockProperty { PropertyName = "$FILE_VIEWS_SCALE", DisplayName = "File View Scale", IsIncluded = false, Category = "File Views" },
                new TitleBlockProperty { PropertyName = "$FILE_VIEWS_LOCAL_CODE", DisplayName = "File View Local Code", IsIncluded = false, Category = "File Views" },
                new TitleBlockProperty { PropertyName = "$FILE_VIEWS_PROJECT_CODE", DisplayName = "File View Project Code", IsIncluded = false, Category = "File Views" },
                new TitleBlockProperty { PropertyName = "$FILE_VIEWS_DATE", DisplayName = "File View Date", IsIncluded = false, Category = "File Views" },
                new TitleBlockProperty { PropertyName = "$FILE_VIEWS_CHECKED_BY", DisplayName = "File View Checked By", IsIncluded = false, Category = "File Views" },
                new TitleBlockProperty { PropertyName = "$FILE_VIEWS_APPROVED_BY", DisplayName = "File View Approved By", IsIncluded = false, Category = "File Views" }
            };

            return properties;
        }

        /// <summary>
        /// XmlSerializer reads and writes this array instead of the ObservableCollection, so every
        /// load and save goes through the getter and setter below.
        /// </summary>
        [XmlArray("AvailableProperties")]
        [XmlArrayItem("TitleBlockProperty")]
        public TitleBlockProperty[] AvailablePropertiesSerialized
        {
            // Hands the serializer a snapshot array; a null collection is written as an empty list
            // rather than failing.
            get => AvailableProperties?.ToArray() ?? Array.Empty<TitleBlockProperty>();
            // Loaded data never replaces the list as-is: it is first merged with the defaults, so
            // a file from an older build still gains the fields added since. If the element is
            // missing from the file the setter is never called and the defaults from the
            // constructor remain.
            set => AvailableProperties = MergeWithDefaults(value);
        }

        [XmlIgnore]
        public ObservableCollection<TitleBlockProperty> AvailableProperties
        {
            get => _availableProperties;
            // The default comparer on a collection is reference equality, so assigning the same
            // instance is a no-op while any other instance, even one with identical items, raises
            // a change.
            set => SetField(ref _availableProperties, value, "AvailableProperties");
        }

        /// <summary>
        /// Upgrade path: a settings file saved by an older build only contains the
        /// properties known at the time. Keep the default list as the baseline and
        /// overlay the persisted Include/Select choices, so properties added later
        /// (e.g. the $FILE_VIEWS_* ones) are not dropped. Definitions (display name,
        /// category) always come from the baseline.
        /// </summary>
        private static ObservableCollection<TitleBlockProperty> MergeWithDefaults(IEnumerable<TitleBlockProperty> loaded)
        {
            // A fresh default list is used both as the label source and as the pool of objects
            // appended at the end.
            var defaults = CreateDefaultProperties();
            // Keys are matched without regard to case, so "$project_name" in a hand-edited file
            // still finds the "$PROJECT_NAME" definition.
            var byName = defaults.ToDictionary(p => p.PropertyName, StringComparer.OrdinalIgnoreCase);
            var merged = new ObservableCollection<TitleBlockProperty>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // A null input is treated as an empty file, which yields the full default list in
            // default order.
            foreach (var saved in loaded ?? Enumerable.Empty<TitleBlockProperty>())
            {
                // Null entries and entries with blank names are dropped, since they could not be
                // matched or told apart.
                if (string.IsNullOrWhiteSpace(saved?.PropertyName)) continue;
                // The first occurrence wins; for example, loading "$PROJECT_NAME" then
                // "$Project_Name" keeps only the first and its include flag.
                if (!seen.Add(saved.PropertyName)) continue; // duplicate entries in an edited file
                if (byName.TryGetValue(saved.PropertyName, out var baseline))
                {
                    // The saved object is updated in place: its label and category are overwritten
                    // from the defaults, while IsIncluded, CurrentValue, Position and IsToNextPage
                    // are kept as saved.
                    saved.DisplayName = baseline.DisplayName;
                    saved.Category = baseline.Category;
                }
                // Saved entries keep their file order, and names with no default definition are
                // still kept, carrying their own label and category.
                merged.Add(saved);
            }

            // Any property added since the file was written starts out excluded.
            foreach (var definition in defaults)
            {
                // Worked example: a file holding only "$PROJECT_NAME" with IsIncluded false yields
                // that entry first, relabelled "Project Name", followed by every other default in
                // list order with the include flags the default list gives them.
                if (seen.Add(definition.PropertyName)) merged.Add(definition);
            }

            return merged;
        }

        // Title Block Auto-Populate All Caps Setting
        public bool AllCaps
        {
            get => _allCaps;
            // Changing the flag raises a notification under the name "AllCaps"; this class only
            // stores it and applies no casing itself.
            set => SetField(ref _allCaps, value, nameof(AllCaps));
        }

        // Helper methods
        public List<string> GetIncludedProperties()
        {
            // Grouping by name keeps one entry per included name, in order of first appearance, so
            // a name listed twice is returned once; the grouping is case-sensitive, unlike the
            // match in MergeWithDefaults.
            return AvailableProperties
                .Where(p => p.IsIncluded)
                .GroupBy(p => p.PropertyName)
                .Select(g => g.Key)
                .ToList();
        }

        public IEnumerable<IGrouping<string, TitleBlockProperty>> GetPropertiesByCategory()
        {
            // The grouping is lazy: it reads the collection when enumerated, not when returned,
            // and groups come out in the order their category first appears, with a null category
            // forming its own group.
            return AvailableProperties.GroupBy(p => p.Category);
        }

        // Shallow copy: memberwise clone copies all fields by reference.
        public TitleBlockSettings ShallowCopy()
        {
            // Besides the collection and its items, MemberwiseClone also copies the
            // PropertyChanged delegate, so handlers attached to the original also receive events
            // raised by this copy.
            return (TitleBlockSettings)MemberwiseClone();
        }

        // Deep copy: clones the collection & items so modifications do not affect the original instance
        public TitleBlockSettings DeepCopy()
        {
            var copy = (TitleBlockSettings)MemberwiseClone();
            // Cleared before the collection is assigned below, so the setter's change event on the
            // copy reaches no subscriber of the original.
            copy.PropertyChanged = null;
            var newCollection = new ObservableCollection<TitleBlockProperty>();
            // Each item is cloned through TitleBlockProperty.DeepCopy, so toggling IsIncluded on
            // the copy leaves the original's items untouched.
            foreach (var prop in AvailableProperties)
            {
                newCollection.Add(prop.DeepCopy());
            }

            // A new collection instance always differs by reference, so SetField does store it
            // here.
            copy.AvailableProperties = newCollection;
            return copy;
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // The comparison decides whether to notify: an equal value returns false and raises
            // nothing, and for reference types such as the collection this means the same
            // instance.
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
