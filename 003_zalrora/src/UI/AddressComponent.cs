using System.Collections.Generic;

namespace zalrora.UI
{
    /// <summary>
    /// Represents a component of an address
    /// </summary>
    public class AddressComponent
    {
        /// <summary>
        /// Property names in snake case match the field names of the geocoding response, so a
        /// deserializer can fill them without mapping.
        /// </summary>
        private string longName;
        private string shortName;
        /// <summary>
        /// Stays null until set; callers reading types should allow for a missing list.
        /// </summary>
        private List<string> componentTypes;

        /// <summary>
        /// The long name of the address component
        /// </summary>
        public string long_name { get => longName; set => longName = value; }

        /// <summary>
        /// The short name of the address component
        /// </summary>
        public string short_name { get => shortName; set => shortName = value; }

        /// <summary>
        /// The types of the address component, indicating what it represents
        /// </summary>
        public List<string> types { get => componentTypes; set => componentTypes = value; }
    }
}
