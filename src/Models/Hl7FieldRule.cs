namespace HL7MllpTool.Models
{
    /// <summary>
    /// Field rule of a validation profile: required flag, repetitions, length and data type.
    /// </summary>
    public sealed class Hl7FieldRule
    {
        public string SegmentName { get; set; } = string.Empty;

        public int FieldNumber { get; set; }

        public string Name { get; set; } = string.Empty;

        public string DataType { get; set; } = string.Empty;

        public bool Required { get; set; }

        /// <summary>
        /// A negative value means unbounded.
        /// </summary>
        public int MaxRepetitions { get; set; } = -1;

        /// <summary>
        /// 0 means no length limit.
        /// </summary>
        public int MaxLength { get; set; }

        /// <summary>
        /// Renders e.g. "PID-3".
        /// </summary>
        public string Address => $"{SegmentName}-{FieldNumber}";

        public Hl7FieldRule Clone() => new()
        {
            SegmentName = SegmentName,
            FieldNumber = FieldNumber,
            Name = Name,
            DataType = DataType,
            Required = Required,
            MaxRepetitions = MaxRepetitions,
            MaxLength = MaxLength
        };
    }
}
