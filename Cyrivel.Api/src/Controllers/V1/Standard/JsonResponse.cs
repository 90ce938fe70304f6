namespace Cyrivel.Api.Controllers.V1.Standard
{
    /// <summary>
    /// The answer of the V1 picking updates: whether it succeeded and why not. Each refusal sets
    /// Success off with its message and returns the same answer, so a caller can return it at once.
    /// </summary>
    public class JsonResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }

        private JsonResponse Fail(string message)
        {
            Success = false;
            Message = message;
            return this;
        }

        public JsonResponse NoOrder()
        {
            return Fail("No order found");
        }

        public JsonResponse NoDetail(int lineNo, string itemMasterCode)
        {
            return Fail("Line: " + lineNo + " SKU: " + itemMasterCode + " not found");
        }

        public JsonResponse NoSerial(string serialNo, string epcNo)
        {
            return Fail("Serial: " + serialNo + " EPC: " + epcNo + " not found");
        }

        public JsonResponse SerialQtyMismatch(decimal serialQty, decimal qty, string serialNo, string epcNo)
        {
            return Fail("Serial: " + serialNo + " EPC: " + epcNo + " holds qty " + serialQty + ", not " + qty);
        }

        public JsonResponse NoMasterUOM()
        {
            return Fail("No UOM of the item holds the serial's qty");
        }

        public JsonResponse UomMisMatch(string itemMasterCode, string itemUomCode, string masterUomCode)
        {
            return Fail("SKU: " + itemMasterCode + " UOM: " + itemUomCode + " does not match UOM: " + masterUomCode);
        }

        public JsonResponse NoValidDevice()
        {
            return Fail("No valid mobile device");
        }
    }
}
