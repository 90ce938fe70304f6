/*
 * Carries three pairs of action and controller name strings, one pair each for upload, template
 * download and stock balance download; there are no attributes or defaults, so all start null.
 */
using System.ComponentModel.DataAnnotations;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Models
{
    public class UploadModel
    {
        public string UploadActionName { get; set; }
        public string UploadControllerName { get; set; }
        public string DownloadTemplateActionName { get; set; }
        public string DownloadTemplateControllerName { get; set; }
        public string DownloadStockBalanceActionName { get; set; }
        public string DownloadStockBalanceControllerName { get; set; }

    }
}
