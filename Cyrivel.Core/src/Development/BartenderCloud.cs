/*
 * Sends label print jobs for selected item serials to a cloud print service, and copies that
 * service's printer list into the local a_printer table. PrintToCloud reads the printer name and
 * the serial and SKU rows with Dapper, then builds one Bartender_Print per serial. It gets a token
 * from App, reads the data-center base address from the token payload through
 * ExtractDataCenterURI, and posts every job in one request through PostPrintJob. GetAllPrinters
 * follows the same token-then-URI sequence, fetches the printer list and bulk-inserts printers not
 * yet stored. The remaining classes are plain shapes for query rows, JSON payloads and responses.
 */
using Cyrivel.Core.Helpers;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Net;
using Newtonsoft.Json;
using Cyrivel.Data.Model;
using Z.Dapper.Plus;

namespace Cyrivel.Core.Development
{
    public class BartenderCloud
    {
        /// <summary>
        /// Errors come back in the returned PrintResponse.Status and the log rather than being
        /// thrown. A missing token or URI sets a fixed message. Any exception, including a
        /// non-success reply raised by PostPrintJob or a missing data-center claim, has its message
        /// copied into Status. On success the response comes from the service.
        /// </summary>
        public static async Task<PrintResponse> PrintToCloud(List<long> serials, int printer)
        {
            LogHelper Logger = new LogHelper();
            PrintResponse result = new PrintResponse();
            using (IDbConnection connection = new Data.Model.CyrivelDataEntities().Database.Connection)
            {
                try
                {
                    // The printer's Description is used as the cloud printer name; if no row
                    // matches, printer_name is null and each job's Printer becomes just
                    // "printer:".
                    string printer_name = connection.Query<string>("select Description from a_printer where PrinterId = @PrinterId", new { PrinterId = printer }).FirstOrDefault();
                    // Dapper expands IN @listing into one parameter per id, and the column aliases
                    // must match temp_serial's property names for mapping. Ids with no serial row
                    // yield no job, and a duplicated id still yields one row.
                    string query = @"SELECT 
                                        serial.Serial AS Serial, serial.EncodedEPC AS EncodedEPC, sku.Code AS SKU, sku.Description AS Description
                                    FROM
                                        a_item_serial serial
                                            INNER JOIN
                                        a_item_master sku ON sku.ItemMasterId = serial.ItemMasterId
                                    WHERE
                                        serial.ItemSerialId IN @listing;";

                    List<temp_serial> serials_list = connection.Query<temp_serial>(query, new { listing = serials }).ToList();
                    List<Bartender_Print> print_jobs = new List<Bartender_Print>();
                    // Each row becomes its own single-label job with the same template and
                    // printer, so three matched ids give three jobs posted in one request.
                    foreach (var serial in serials_list)
                    {
                        Bartender_Print print = new Bartender_Print();
                        NamedDataSources sources = new NamedDataSources();
                        sources.SKU = serial.SKU;
                        sources.Description = serial.Description;
                        // The label's UPC field is filled from the serial number, not from a UPC
                        // column.
                        sources.UPC = serial.Serial;
                        sources.EncodedEPC = serial.EncodedEPC;
                        PrintBTWAction action = new PrintBTWAction();
                        action.DocumentFile = "Librarian://main/Default.btw";
                        action.Printer = $"printer:{printer_name}";
                        action.SaveAfterPrint = false;
                        action.NamedDataSources = sources;
                        print.PrintBTWAction = action;
                        print_jobs.Add(print);
                    }

                    App app = new App();
                    // The HTTP status code from the token request is not used; only a null token
                    // counts as failure.
                    TokenInfo tokenInfo = app.GetToken(out HttpStatusCode httpStatusCode);
                    if (tokenInfo == null)
                    {
                        result.Status = "Unable to retrieve token!";
                        Logger.Log(0, "Bartender Cloud API Exception", result.Status);
                        return result;
                    }
                    // ExtractDataCenterURI throws when the claim is absent, which lands in the
                    // catch below, so this check only sees a claim that is present but null, empty
                    // or not a string.
                    var dataCenterUri = ExtractDataCenterURI(tokenInfo.access_token);
                    if (string.IsNullOrEmpty(dataCenterUri))
                    {
                        result.Status = "Unable to retrieve URI!";
                        Logger.Log(0, "Bartender Cloud API Exception", result.Status);
                        return result;
                    }
                    result = await PostPrintJob(dataCenterUri, tokenInfo, print_jobs);
                    // Success is logged only when the service returned an Id; a reply without one
                    // returns without a log entry.
                    if (!string.IsNullOrEmpty(result.Id))
                    {
                        Logger.Log(0, "Bartender Cloud API ", $"Successful push to cloud with script id: {result.Id}");
                    }
                }
                catch (Exception e)
                {
                    result.Status = LogHelper.GetExceptionMessage(e);
                    Logger.Log(0, "Bartender Cloud API Exception", result.Status);
                }
            }

            return result;
        }

        /// <summary>
        /// The returned PrintResponse is never filled in, so the result of the sync shows only in
        /// the log. The connection is used only to read and write a_printer rows after the cloud
        /// list has been fetched.
        /// </summary>
        public static async Task<PrintResponse> GetAllPrinters()
        {
            PrintResponse result = new PrintResponse();
            using (IDbConnection connection = new Data.Model.CyrivelDataEntities().Database.Connection)
            {
                LogHelper Logger = new LogHelper();
                try
                {
                    App app = new App();
                    TokenInfo tokenInfo = app.GetToken(out HttpStatusCode httpStatusCode);
                    if (tokenInfo == null)
                    {
                        Logger.Log(0, "Bartender Cloud API Exception", "Failed to retrieve token during printer retrieval!");
                        return result;
                    }
                    var dataCenterUri = ExtractDataCenterURI(tokenInfo.access_token);
                    if (string.IsNullOrEmpty(dataCenterUri))
                    {
                        Logger.Log(0, "Bartender Cloud API Exception", "Failed to retrieve URI during printer retrieval!");
                        return result;
                    }
                    var queryString = "api/printers";

                    HttpClient httpClient = new HttpClient();
                    httpClient.DefaultRequestHeaders.Clear();
                    httpClient.BaseAddress = new Uri(dataCenterUri);
                    httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + tokenInfo.access_token);

                    string requestUrl = String.Format(queryString);
                    HttpResponseMessage response = await httpClient.GetAsync(requestUrl).ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        Logger.Log(0, "Bartender Cloud API Exception", "Failed to retrieve printer list!");
                        return result;
                    }
                    var apiResult = await response.Content.ReadAsStringAsync();

                    // The body is read as a JSON array of objects with a PrinterId field; a JSON
                    // null gives a null list, and the Count check then throws into the catch.
                    List<printer_listing> printers = JsonConvert.DeserializeObject<List<printer_listing>>(apiResult);
                    if (printers.Count > 0)
                    {
                        //load existing
                        List<a_printer> existingPrinters = connection.Query<a_printer>("select * from a_printer where IsActive").ToList();
                        List<a_printer> new_printer = new List<a_printer>();
                        foreach (var printer in printers)
                        {
                            // Matching is exact, case-sensitive string equality between the stored
                            // Description and the cloud PrinterId, the same Description that
                            // PrintToCloud turns into the printer name.
                            a_printer printer_info = existingPrinters.FirstOrDefault(s => s.Description == printer.PrinterId);
                            if (printer_info == null)
                            {
                                // New rows store the cloud id in Code, Description and Address.
                                // Code keeps only the first 30 characters, so a 42-character id
                                // gives a 30-character Code while Description keeps all 42.
                                printer_info = new a_printer
                                {
                                    CompanyId = 1,
                                    Code = printer.PrinterId.Length > 30 ? printer.PrinterId.Substring(0, 30) : printer.PrinterId,
                                    Description = printer.PrinterId,
                                    IsUSB = false,
                                    Address = printer.PrinterId,
                                    IsActive = true,
                                    CreatedBy = 1,
                                    CreatedDate = DateTime.Now
                                };
                                new_printer.Add(printer_info);
                            }
                        }
                        // Only printers missing locally reach BulkMerge, so existing rows are not
                        // updated here; if every printer is already stored, the list passed is
                        // empty.
                        connection.BulkMerge(new_printer);
                        Logger.Log(0, "Bartender Cloud API", "Successfully sync all printer from cloud!");
                    }
                    
                }
                catch (Exception e)
                {
                    Logger.Log(0, "Bartender Cloud API Exception", "Exception during printer retrieval! Msg: " + LogHelper.GetExceptionMessage(e));
                }

            }
            return result;
        }
        /// <summary>
        /// All jobs are serialized as one JSON array and posted together. A non-success reply
        /// becomes an exception carrying the reason phrase, which PrintToCloud turns into its
        /// Status. An empty or null body deserializes to null and is replaced by a fresh
        /// PrintResponse with no Id.
        /// </summary>
        private static async Task<PrintResponse> PostPrintJob(string dataCenterUri, TokenInfo tokenInfo, List<Bartender_Print> jobs)
        {
            var queryString = "api/actions";

            HttpClient httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Clear();
            httpClient.BaseAddress = new Uri(dataCenterUri);
            httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + tokenInfo.access_token);

            StringContent queryString1 = new StringContent(JsonConvert.SerializeObject(jobs.ToArray()), Encoding.UTF8, "application/json");

            try
            {
                string requestUrl = String.Format(queryString);

                HttpResponseMessage response = await httpClient.PostAsync(requestUrl, queryString1).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadAsStringAsync();

                    PrintResponse printResponse = JsonConvert.DeserializeObject<PrintResponse>(result);
                    return printResponse == null ? new PrintResponse() : printResponse;
                }
                throw new Exception(response.ReasonPhrase);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Decodes the access token and reads the data-center claim from its payload. The value is
        /// cast with as, so a non-string claim gives null rather than an exception, while a missing
        /// claim throws.
        /// </summary>
        private static string ExtractDataCenterURI(string accessToken)
        {
            var decodedToken = AccessTokenDecoder.Decode(accessToken);
            if (decodedToken.Payload.ContainsKey(AccessTokenDecoder.DataCenterClaim))
            {
                return decodedToken.Payload[AccessTokenDecoder.DataCenterClaim] as string;
            }
            throw new Exception("DataCenterURI missing");
        }
    }
    /// <summary>
    /// Row shape for the serial query; Dapper maps by column alias, so renaming a property requires
    /// renaming its alias too.
    /// </summary>
    class temp_serial
    {
        public string Serial { get; set; }
        public string EncodedEPC { get; set; }
        public string SKU { get; set; }
        public string Description { get; set; }
    }
    public class printer_listing
    {

        public string PrinterId { get; set; }
    }

    /// <summary>
    /// Only access_token is read in this file, both for the bearer header and for the data-center
    /// claim.
    /// </summary>
    class TokenInfo
    {
        public string access_token { get; set; }
        public string refresh_token { get; set; }
        public string id_token { get; set; }
        public string scope { get; set; }
        public int expires_in { get; set; }
        public string token_type { get; set; }
    }
    public class User
    {
        public string Id { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
    }

    public abstract class SpacePolicyBase
    {
        public bool EnabledForSpace { get; set; }
    }

    public class SpacePolicy : SpacePolicyBase
    {
        public bool Readonly { get; set; }
    }
    public class VersionContentSpacePolicy : SpacePolicy
    {
    }

    public class DeleteFilesOlderThanDaysCountSpacePolicy : SpacePolicy
    {
        public int DaysCount { get; set; }
    }

    public class SpacesCollection
    {
        public List<Space> Spaces { get; set; } = new List<Space>();

        public SpacesCollection()
        {

        }
        /// <summary>
        /// Each element goes through the Space constructor that takes a Space, so the list holds
        /// new instances. An empty sequence gives an empty list, and a null one throws at the
        /// foreach.
        /// </summary>
        public SpacesCollection(IEnumerable<Space> spaces)
        {
            foreach (var space in spaces)
            {
                Spaces.Add(new Space(space));
            }
        }
    }

    /// <summary>
    /// Newtonsoft serializes property names as written, so this property's name becomes the key in
    /// each element of the posted array.
    /// </summary>
    public class Bartender_Print
    {
        public PrintBTWAction PrintBTWAction { get; set; }
    }
    public class PrintBTWAction
    {
        public string DocumentFile { get; set; }
        public string Printer { get; set; }
        public bool SaveAfterPrint { get; set; }
        public NamedDataSources NamedDataSources { get; set; }
    }
    /// <summary>
    /// These property names become the data-source keys in the posted JSON, so renaming one changes
    /// the key the service receives.
    /// </summary>
    public class NamedDataSources
    {
        public string SKU { get; set; }
        public string Description { get; set; }
        public string UPC { get; set; }
        public string EncodedEPC { get; set; }

    }

    /// <summary>
    /// Filled either by deserializing the service reply or, in PrintToCloud, with error text in
    /// Status. A non-empty Id is what PrintToCloud treats as success.
    /// </summary>
    public class PrintResponse
    {
        public string Id { get; set; }
        public string Status { get; set; }
        public string StatusUrl { get; set; }
    }
}
