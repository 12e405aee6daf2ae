namespace HL7MllpTool.Models
{
    /// <summary>
    /// One row of the analyzer's component grid.
    /// </summary>
    public sealed class Hl7ComponentEditorRow
    {
        public int Repetition { get; set; }

        public int Component { get; set; }

        public string Name { get; set; } = string.Empty;

        public string Value { get; set; } = string.Empty;
    }
}
