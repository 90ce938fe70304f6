/*
 * One Details row of PelvilixJsonDOResponse: an Index string plus five more string fields.
 */
namespace JsonDataClass.Pelvilix
{
    public class ResponseList
    {
        public string Index { get; set; }
        public string MGRORN { get; set; }
        public string MGTRNR { get; set; }
        public string MGTWLO { get; set; }
        public string MGWHLO { get; set; }
        public string OQDLIX { get; set; }
    }
}
