using System;
using System.Collections.Generic;

namespace AlriMex.ReportEngine.Generators
{
    /// <summary>
    /// Konfiguration für Stromkreis-Berichte
    /// </summary>
    public class CircuitReportOptions
    {
        /// <summary>
        /// Standort-Informationen einschließen
        /// </summary>
        public bool IncludeLocationInfo { get; set; } = true;

        /// <summary>
        /// Adress-Informationen einschließen (SubAddressing)
        /// </summary>
        public bool IncludeAddressInfo { get; set; } = true;

        /// <summary>
        /// Stromversorgungs-Informationen einschließen
        /// </summary>
        public bool IncludePowerInfo { get; set; } = true;

        /// <summary>
        /// Spannungsabfall-Informationen einschließen
        /// </summary>
        public bool IncludeVoltageDropInfo { get; set; } = true;

        /// <summary>
        /// Kabelwege-Informationen einschließen
        /// </summary>
        public bool IncludeWirepathInfo { get; set; } = false;

        /// <summary>
        /// Nur bestimmte Stromkreise einschließen (GUIDs)
        /// </summary>
        public List<Guid> CircuitFilter { get; set; }

        /// <summary>
        /// Ursprungsgeräte aus dem Bericht ausschließen.
        /// </summary>
        public bool ExcludeOriginDevices { get; set; } = false;

        /// <summary>
        /// Vorhandene Teile in den Bericht aufnehmen. Default true.
        /// </summary>
        public bool IncludeExistingParts { get; set; } = true;
    }
}
