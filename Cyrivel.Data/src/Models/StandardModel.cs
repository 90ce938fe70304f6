/*
 * Declares an empty StandardModel and the custom-field types. CustomField owns a list of
 * CustomFieldFormat rows, each describing one field and offering one slot per kind of value.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace Cyrivel.Data.Models
{
    public class StandardModel
    {
        public StandardModel() { }
    }

    public class CustomField
    {
        public CustomField()
        {
            // The listing starts empty, so a record with no custom fields can still be enumerated.
            CustomFieldListing = new List<CustomFieldFormat>();
        }

        public List<CustomFieldFormat> CustomFieldListing { get; set; }
    }

    public class CustomFieldFormat
    {
        public int CustomFieldDetailId { get; set; }
        public string FieldName { get; set; }
        public int FieldType { get; set; }
        public bool IsCompulsory { get; set; }
        public bool ToDisplay { get; set; }
        public string StringValue { get; set; }
        /// <summary>
        /// IntValue is a nullable decimal and DateTimeValue is a string, so neither value is parsed
        /// or range-checked here.
        /// </summary>
        public decimal? IntValue { get; set; }
        public string DateTimeValue { get; set; }
        public bool BooleanValue { get; set; }
        public string BooleanString { get; set; }
    }
}
