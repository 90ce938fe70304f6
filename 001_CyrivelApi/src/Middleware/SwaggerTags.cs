namespace Cyrivel.Api.Middleware
{
    /// <summary>
    /// Order numbers of the swagger tags of the integration controllers, the slot that AnnotationsDocumentFilter
    /// gives their [SwaggerTag]: User 1, MasterData 2, Receiving 3, Picking 4, Issuance 5, Transfer 6,
    /// TransferIssuance 7, MarkSold 8, Inventory 9.
    /// </summary>
    public static class SwaggerTags
    {
        public const int PICKING = 4;
    }
}

namespace Cyrivel.Api
{
    public static class DataClass
    {
        /// <summary>
        /// Swagger tag groups by order number (see SwaggerTags).
        /// </summary>
        public enum SwaggerTagGroup
        {
            Inventory = 5
        }
    }
}
