/*
 * Carries one caller-set PUNO value with CONO fixed at "100".
 */
namespace Cyrivel.Api.Models.Pelvilix
{
    public class POCloseModel
    {
        public string CONO = "100";
        public string PUNO { get; set; }
    }
}
