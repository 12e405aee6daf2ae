/*
 * A list choice pairing a display name with a profile. A null Profile stands for standard-only
 * validation.
 */
namespace HL7MllpTool.Models
{
    public sealed class Hl7ValidationProfileChoice
    {
        public string DisplayName { get; set; } = string.Empty;

        public Hl7ValidationProfile? Profile { get; set; }

        public bool IsStandardOnly => Profile == null;

        public override string ToString() => DisplayName;
    }
}
