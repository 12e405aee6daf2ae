namespace HL7MllpTool.Models
{
    /// <summary>
    /// Standard name, data type and component names of one field.
    /// </summary>
    public sealed class Hl7FieldDefinition
    {
        public Hl7FieldDefinition(string name, string dataType, string[] componentNames)
        {
            Name = name;
            DataType = dataType;
            ComponentNames = componentNames ?? new string[0];
        }

        public string Name { get; }

        public string DataType { get; }

        public string[] ComponentNames { get; }
    }
}
