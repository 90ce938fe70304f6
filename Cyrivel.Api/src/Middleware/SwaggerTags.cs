namespace Cyrivel.Api.Middleware
{
    /// <summary>
    /// Order numbers of the swagger tags of the integration controllers, the slot that AnnotationsDocumentFilter
    /// gives their [SwaggerTag]: User 1, MasterData 2, Receiving 3, Picking 4, Transfer 6, TransferIssuance 7,
    /// MarkSold 8.
    /// </summary>
    public static class SwaggerTags
    {
        public const int PICKING = 4;
    }
}
