/*
 * Pairs a consignment note with a document number, both held as strings.
 */
namespace JsonDataClass.Garvonia
{
    public class ConsignmentFormat
    {
        public string consignment_note { get; set; }
        public string document_no { get; set; }
    }
}
