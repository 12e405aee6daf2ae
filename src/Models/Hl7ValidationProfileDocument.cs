using System.Collections.ObjectModel;

namespace HL7MllpTool.Models
{
    /// <summary>
    /// Dokumentstruktur für die portable HL7-Validierungsprofil-Datei.
    /// </summary>
    public sealed class Hl7ValidationProfileDocument
    {
        /// <summary>
        /// Root object of the profile file; holds every profile to be saved or loaded together.
        /// </summary>
        public ObservableCollection<Hl7ValidationProfile> Profiles { get; set; } = new();
    }
}
