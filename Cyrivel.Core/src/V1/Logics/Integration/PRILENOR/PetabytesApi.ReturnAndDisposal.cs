/*
 * Sends return and disposal records from the local database to the external Petabytes service over
 * HTTP. Each method loads the requested records through one CyrivelDataEntities context, marks
 * them and their serial rows as posted in memory, builds a JSON order list, and POSTs it with an
 * MD5 signature. The signature is made from the shared static ApiKey and the first order's RefNo.
 * The posted flags reach the database only when the reply has an HTTP success status, a true
 * "success" field and an empty "errors" field; every other outcome disposes the context without
 * saving. Both methods report through a JsonResponse and the supplied LogHelper, and write a
 * Serilog entry when debug mode is on.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass.PRILENOR;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;


namespace Cyrivel.Core.V1.Logics.Integration.PRILENOR
{
	public partial class PetabytesApi
	{
		/// <summary>
		/// Builds one ReturnReceivingOrder for each distinct a_misc record that owns one of the
		/// given item serial ids, posts the batch to UpdateReturnEndPoint, and saves the posted
		/// flags only on an accepted reply. A failed lookup returns at once, before any request is
		/// sent.
		/// </summary>
		public async Task<JsonResponse<JsonPostReturnBody>> Return(List<long> serialIds, LogHelper Logger, int compId, int userId, bool enableDebugMode, string username)
		{
			JsonPostReturnBody root = new JsonPostReturnBody();
			JsonResponse<JsonPostReturnBody> response = new JsonResponse<JsonPostReturnBody>();

			// A null or empty list skips both the database and the request and falls through to
			// the error reply at the end.
			if (serialIds != null && serialIds.Count > 0)
			{
				using (CyrivelDataEntities dataContext = new CyrivelDataEntities())
				{
					try
					{
						string hashedString;
						root.Orders = new List<ReturnReceivingOrder>();
						// Holds the MiscId of every a_misc already turned into an order; the skip
						// below relies on HashSet.Add returning false for a repeat.
						HashSet<long> miscIds = new HashSet<long>();

						foreach (var id in serialIds)
						{
							// Finds the newest active a_misc, by CreatedDate, that has any detail
							// holding a serial row with this ItemSerialId. Older or inactive
							// records that hold the same serial are ignored.
							a_misc data = dataContext.a_misc.Where(a => a.IsActive && a.a_misc_detail.Any(d => d.a_misc_serial.Any(s => s.ItemSerialId == id))).OrderByDescending(m => m.CreatedDate).FirstOrDefault();

							// One unmatched id aborts the whole batch. Nothing has been saved or
							// sent yet, and the flags already set on earlier records are dropped
							// with the context.
							if (data == null)
							{
								response.Identifier = "";
								response.Message = "Invalid Misc Id.";
								Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);

								return response;
							}

							//Serials of one return share its order, which is sent once with all its serials
							if (!miscIds.Add(data.MiscId))
							{
								continue;
							}

							// The order takes every serial under every detail of the record, not
							// only the ids passed in. E.g. ids 10 and 11 both under misc 5, which
							// also holds serial 12, give one order with serials 10, 11 and 12.
							ReturnReceivingOrder order = new ReturnReceivingOrder
							{
								RefNo = data.RefNo,
								Details = new List<ReturnReceivingOrderDetail>()
							};

							//Mark a_misc as posted
							data.IsPosted = true;
							// These posted fields, like the ones set on details and serials below,
							// stay in the change tracker until the SaveChanges on the
							// accepted-reply path.
							data.PostedBy = userId;
							data.PostedDate = DateTime.Now;

							foreach (a_misc_detail detail in data.a_misc_detail)
							{
								//Mark a_misc_detail as posted
								detail.IsPosted = true;
								detail.PostedBy = userId;
								detail.PostedDate = DateTime.Now;

								foreach (a_misc_serial serial in detail.a_misc_serial)
								{
									// TripID is read from the serial row's Remark text. A Remark
									// that int.Parse cannot read throws, which lands in the catch
									// below, so nothing is sent.
									order.Details.Add(new ReturnReceivingOrderDetail
									{
										Serial = serial.a_item_serial.Serial,
										EPC = serial.a_item_serial.EncodedEPC,
										TripID = int.Parse(serial.Remark)
									});

									//Mark a_misc_serial as posted
									serial.IsPosted = true;
									serial.PostedBy = userId;
									serial.PostedDate = DateTime.Now;
								}
							}
							root.Orders.Add(order);
						}

						string jsonParsed = JsonConvert.SerializeObject(root);
						// The signature is the MD5 of ApiKey followed by the first order's RefNo
						// only. At least one order exists here because the list was non-empty and
						// every id matched.
						hashedString = Cyrivel.Core.V2.Helpers.UtilitiesHelper.ComputeMD5Hash(ApiKey + root.Orders.FirstOrDefault().RefNo);

						var restRequest = new RestRequest(BaseUrI + UpdateReturnEndPoint + "?format=json", Method.Post)
							.AddJsonBody(jsonParsed);

						// 180000 ms puts a three-minute ceiling on the call. JwtAuthenticator
						// sends the hash as a bearer token in the Authorization header.
						var restClientOptions = new RestClientOptions(BaseUrI)
						{
							MaxTimeout = 180000,
							Authenticator = new JwtAuthenticator(hashedString)
						};

						var restClient = new RestClient(restClientOptions);
						// The same hash also goes out as a plain sign header.
						restClient.AddDefaultHeader("sign", hashedString);

						var restResponse = await restClient.ExecuteAsync(restRequest);

						string RequestType = "Outgoing";
						string RequestBy = "Cyrivel";
						// Snapshot of the outgoing call, used only by the debug-mode Serilog
						// entries. DefaultIfEmpty("") keeps Aggregate from throwing when there are
						// no query-string parameters; parameters a=1 and b=2 would give "a=1&b=2".
						object RequestMessage = new
						{
							Ip = Logger.ClientIP?.ToString(),
							Method = restRequest.Method,
							Endpoint = restRequest.Resource,
							Param = restRequest.Parameters.Where(s => s.Type == ParameterType.QueryString)
										.Select(s => string.Format("{0}={1}", s.Name, s.Value))
										.DefaultIfEmpty("")
										.Aggregate((current, next) => current + "&" + next),
							Headers = restRequest.Parameters.Where(s => s.Type == ParameterType.HttpHeader)
								.ToDictionary(s => s.Name, s => s.Value?.ToString()),
							RequestBody = jsonParsed
						};

						if (restResponse.IsSuccessful)
						{
							string jsonResponse = restResponse.Content;
							// System.Text.Json fills object-typed dictionary values with
							// JsonElement, which the pattern matches below rely on. Indexing a key
							// the reply lacks throws KeyNotFoundException, which the catch turns
							// into the generic error reply.
							var responseOBJ = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(jsonResponse, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

							// GetBoolean throws if "success" is not a JSON true or false, again
							// ending in the catch.
							bool HttpStatus = responseOBJ["success"] is JsonElement jsonSuccess && jsonSuccess.GetBoolean();
							// Only a non-empty object or a non-empty array counts as an error;
							// null, {}, [] or a string leave isError false. E.g.
							// {"success":true,"errors":[]} is treated as accepted.
							bool isError = responseOBJ["errors"] is JsonElement value &&
								(value.ValueKind == JsonValueKind.Object && value.EnumerateObject().Any() || // JSON object with content
								 value.ValueKind == JsonValueKind.Array && value.GetArrayLength() > 0);   // JSON array with elements

							if (HttpStatus)
							{
								if (!isError)
								{
									if (enableDebugMode)
										Log.ForContext("RequestType", RequestType)
										.ForContext("RequestBy", RequestBy)
										.ForContext("RequestUser", username)
										.ForContext("RequestMessage", RequestMessage, destructureObjects: true)
										.ForContext("Response", jsonResponse, destructureObjects: true)
										.Information("[Outgoing] POST Return Orders To Petabytes");

									// The only save in the method. A rejected or failed post
									// therefore leaves every record unposted in the database.
									dataContext.SaveChanges();
									response.Success = true;
									// The service's own message text becomes both the
									// caller-facing message and the logged text.
									response.Message = responseOBJ["message"] is JsonElement msg1? msg1.GetString() : default;

									Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
								}
								else
								{
									if (enableDebugMode)
										Log.ForContext("RequestType", RequestType)
										.ForContext("RequestBy", RequestBy)
										.ForContext("RequestUser", username)
										.ForContext("RequestMessage", RequestMessage, destructureObjects: true)
										.ForContext("Response", jsonResponse, destructureObjects: true)
										.Information("[Outgoing] POST Return Orders To Petabytes");

									response.Success = false;
									response.Message = responseOBJ["message"] is JsonElement qty ? qty.GetString() : default;

									Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
								}
							}
							else
							{
								if (enableDebugMode)
									Log.ForContext("RequestType", RequestType)
									.ForContext("RequestBy", RequestBy)
									.ForContext("RequestUser", username)
									.ForContext("RequestMessage", RequestMessage, destructureObjects: true)
									.ForContext("Response", jsonResponse, destructureObjects: true)
									.Information("[Outgoing] POST Return Orders To Petabytes");

								response.Success = false;
								response.Message = responseOBJ["message"] is JsonElement grp ? grp.GetString() : default;

								Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
							}
						}
						else
						{
							// A non-success HTTP status still parses the body for its message. An
							// empty or non-JSON body makes Deserialize throw, ending in the catch.
							string jsonResponse = restResponse.Content;

							var responseOBJ = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(jsonResponse, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

							if (enableDebugMode)
								Log.ForContext("RequestType", RequestType)
								.ForContext("RequestBy", RequestBy)
								.ForContext("RequestUser", username)
								.ForContext("RequestMessage", RequestMessage, destructureObjects: true)
								.ForContext("Response", jsonResponse, destructureObjects: true)
								.Information("[Outgoing] POST Return Orders To Petabytes]");

							response.Success = false;
							response.Message = responseOBJ["message"] is JsonElement ar ? ar.GetString() : default;

							Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
						}

						return response;
					}
					catch (Exception ex)
					{
						// Covers database, parsing and transport exceptions from anywhere above.
						// The full exception goes to the log, while the caller only gets a fixed
						// message.
						response.Success = false;
						response.Message = "An error occurred while processing the request.";

						Logger.Log(compId, "PrilenorPetabytesApiAccess", "An error occurred while processing the request, " + ex);

						return response;
					}
				}
			}
			else
			{
				// Reached only for null or empty input; the database is never opened.
				response.Success = false;
				response.Message = "Input Serial Ids is empty!";

				Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
			}

			return response;
		}

		/// <summary>
		/// Same flow as Return for disposals, but with one order per requested DisposalId. Ids are
		/// not de-duplicated, so a repeated id adds the same disposal twice. Details carry Serial
		/// and EPC without a TripID.
		/// </summary>
		public async Task<JsonResponse<JsonPostDisposalBody>> Disposal(List<int> orderIds, LogHelper Logger, int compId, int userId, bool enableDebugMode, string username)
		{
			JsonPostDisposalBody root = new JsonPostDisposalBody();
			JsonResponse<JsonPostDisposalBody> response = new JsonResponse<JsonPostDisposalBody>();

			if (orderIds != null && orderIds.Count > 0)
			{
				using (CyrivelDataEntities dataContext = new CyrivelDataEntities())
				{
					try
					{
						string hashedString;
						root.Orders = new List<DisposalOrder>();

						foreach (var id in orderIds)
						{
							// Only an active disposal with exactly this id qualifies; an inactive
							// one counts as invalid and aborts the batch below.
							a_disposal data = dataContext.a_disposal.FirstOrDefault(s => s.DisposalId == id && s.IsActive == true);

							if (data == null)
							{
								response.Identifier = "";
								response.Message = "Invalid Disposal Id.";
								Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);

								return response;
							}

							// DocType is fixed as "Disposal" for every order in the body.
							DisposalOrder order = new DisposalOrder
							{
								RefNo = data.RefNo,
								DocType = "Disposal",
								Details = new List<DisposalOrderDetail>()
							};

							//Mark disposal transaction as posted
							data.IsPosted = true;
							// Held in memory, like the serial flags below, until the
							// accepted-reply save.
							data.PostedBy = userId;
							data.PostedDate = DateTime.Now;

							foreach (a_disposal_serial serial in data.a_disposal_serial)
							{
								order.Details.Add(new DisposalOrderDetail
								{
									Serial = serial.a_item_serial.Serial,
									EPC = serial.a_item_serial.EncodedEPC
								});
								 
								//Mark a_disposal_serial as posted
								serial.IsPosted = true;
								serial.PostedBy = userId;
								serial.PostedDate = DateTime.Now;
							}

							root.Orders.Add(order);
						}

						string jsonParsed = JsonConvert.SerializeObject(root);
						// Signed with ApiKey plus the first disposal's RefNo, as in Return.
						hashedString = Cyrivel.Core.V2.Helpers.UtilitiesHelper.ComputeMD5Hash(ApiKey + root.Orders.FirstOrDefault().RefNo);

						var restRequest = new RestRequest(BaseUrI + UpdateDisposalEndPoint + "?format=json", Method.Post)
							.AddJsonBody(jsonParsed);

						var restClientOptions = new RestClientOptions(BaseUrI)
						{
							MaxTimeout = 180000,
							Authenticator = new JwtAuthenticator(hashedString)
						};

						var restClient = new RestClient(restClientOptions);
						restClient.AddDefaultHeader("sign", hashedString);

						var restResponse = await restClient.ExecuteAsync(restRequest);

						string RequestType = "Outgoing";
						string RequestBy = "Cyrivel";
						object RequestMessage = new
						{
							Ip = Logger.ClientIP?.ToString(),
							Method = restRequest.Method,
							Endpoint = restRequest.Resource,
							Param = restRequest.Parameters.Where(s => s.Type == ParameterType.QueryString)
										.Select(s => string.Format("{0}={1}", s.Name, s.Value))
										.DefaultIfEmpty("")
										.Aggregate((current, next) => current + "&" + next),
							Headers = restRequest.Parameters.Where(s => s.Type == ParameterType.HttpHeader)
								.ToDictionary(s => s.Name, s => s.Value?.ToString()),
							RequestBody = jsonParsed
						};

						if (restResponse.IsSuccessful)
						{
							string jsonResponse = restResponse.Content;
							var responseOBJ = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(jsonResponse, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

							bool HttpStatus = responseOBJ["success"] is JsonElement jsonSuccess && jsonSuccess.GetBoolean();
							bool isError = responseOBJ["errors"] is JsonElement value &&
								(value.ValueKind == JsonValueKind.Object && value.EnumerateObject().Any() || // JSON object with content
								 value.ValueKind == JsonValueKind.Array && value.GetArrayLength() > 0);   // JSON array with elements

							if (HttpStatus)
							{
								if (!isError)
								{
									if (enableDebugMode)
										Log.ForContext("RequestType", RequestType)
										.ForContext("RequestBy", RequestBy)
										.ForContext("RequestUser", username)
										.ForContext("RequestMessage", RequestMessage, destructureObjects: true)
										.ForContext("Response", jsonResponse, destructureObjects: true)
										.Information("[Outgoing] POST Disposal Orders To Petabytes");

									// Sole SaveChanges: disposals and their serials are marked
									// posted only when the service reports success with an empty
									// errors field.
									dataContext.SaveChanges();
									response.Success = true;
									response.Message = responseOBJ["message"] is JsonElement msg1 ? msg1.GetString() : default;

									Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
								}
								else
								{
									if (enableDebugMode)
										Log.ForContext("RequestType", RequestType)
										.ForContext("RequestBy", RequestBy)
										.ForContext("RequestUser", username)
										.ForContext("RequestMessage", RequestMessage, destructureObjects: true)
										.ForContext("Response", jsonResponse, destructureObjects: true)
										.Information("[Outgoing] POST Disposal Orders To Petabytes");

									response.Success = false;
									response.Message = responseOBJ["message"] is JsonElement qty ? qty.GetString() : default;

									Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
								}
							}
							else
							{
								if (enableDebugMode)
									Log.ForContext("RequestType", RequestType)
									.ForContext("RequestBy", RequestBy)
									.ForContext("RequestUser", username)
									.ForContext("RequestMessage", RequestMessage, destructureObjects: true)
									.ForContext("Response", jsonResponse, destructureObjects: true)
									.Information("[Outgoing] POST Disposal Orders To Petabytes");

								response.Success = false;
								response.Message = responseOBJ["message"] is JsonElement grp ? grp.GetString() : default;

								Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
							}
						}
						else
						{
							string jsonResponse = restResponse.Content;

							// The message is read from the error body; a body that is not JSON
							// object text throws into the catch.
							var responseOBJ = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(jsonResponse, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

							if (enableDebugMode)
								Log.ForContext("RequestType", RequestType)
								.ForContext("RequestBy", RequestBy)
								.ForContext("RequestUser", username)
								.ForContext("RequestMessage", RequestMessage, destructureObjects: true)
								.ForContext("Response", jsonResponse, destructureObjects: true)
								.Information("[Outgoing] POST Disposal Orders To Petabytes]");

							response.Success = false;
							response.Message = responseOBJ["message"] is JsonElement ar ? ar.GetString() : default;


							Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
						}

						return response;
					}
					catch (Exception ex)
					{
						// Any exception leaves the posted flags unsaved and returns a fixed
						// message; the exception text is logged.
						response.Success = false;
						response.Message = "An error occurred while processing the request.";

						Logger.Log(compId, "PrilenorPetabytesApiAccess", "An error occurred while processing the request, " + ex);

						return response;
					}
				}
			}
			else
			{
				// Null or empty orderIds skip the database and the request.
				response.Success = false;
				response.Message = "Input Serial Ids is empty!";

				Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
			}

			return response;
		}
	}
}
