/*
 * Names the download, upload and perform operations as one enum, with no explicit values.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Data.Models
{
    public enum ApiAccessModel
    {
        /// <summary>
        /// Members are numbered from 0 in declaration order, so DownloadItem is 0 and
        /// PerformDispose is 26; inserting or reordering shifts every later value.
        /// </summary>
        DownloadItem,
        UploadItem,
        DownloadLocation,
        DownloadLocationQty,
        UploadLocation,
        DownloadGroup,
        UploadGroup,
        DownloadQty,
        UploadQty,
        DownloadBin,
        DownloadBinQty,
        UploadBin,
        PostStockCount,
        PerformStockCount,
        PerformReceiving,
        PerformTransferHQ,
        PerformTransferBranch,
        PerformMarkSold,
        PerformSaleReturn,
        PerformBatchPrint,
        PerformGenerateTag,
        PerformReprintTag,
        PerformCancelInventory,
        PerformDeactivateTag,
        PerformDeliveryRequest,
        PerformToteBoxActions,
        PerformDispose,

    }
}
