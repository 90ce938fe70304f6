namespace JsonDataClass
{
    public static class DataClass
    {
        /// <summary>
        /// Swagger tag slots of the integration controllers (User 1, MasterData 2, Receiving 3, Picking 4,
        /// Transfer 6, TransferIssuance 7, MarkSold 8): inventory takes the free slot 5.
        /// </summary>
        public enum SwaggerTagGroup
        {
            Inventory = 5
        }

        public enum Modules
        {
            INVENTORY = 5
        }
    }
}
