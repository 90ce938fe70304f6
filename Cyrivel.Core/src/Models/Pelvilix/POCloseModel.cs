/*
 * Carries a PUNO value and two status strings, with CONO preset to "100".
 */
namespace Cyrivel.Core.Models.Pelvilix
{
    public class POCloseModel
    {
        public string CONO = "100";
        public string PUNO { get; set; }
        public string TOKEN_STATUS { get; set; }
        public string TRAN_STATUS { get; set; }
    }
}
