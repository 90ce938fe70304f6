/*
 * Sets up the web API host in three steps: the constructor, ConfigureServices and Configure. The
 * constructor installs the Dapper Plus licence and a shared resilience pipeline. ConfigureServices
 * registers logging to a MariaDB table, JWT bearer authentication, Swagger, response compression,
 * MongoDB and many named or typed HTTP clients. Configure builds the middleware pipeline, creates
 * MongoDB indexes when the server answers quickly, and then copies configuration values into
 * static properties on helper and integration classes. Those statics only hold values from the
 * moment Configure assigns them. Hubs are mapped and their client proxy is stored statically at
 * the very end.
 */
using Cyrivel.Api.Services;
using Cyrivel.Core.V1.Logics.Integration.VALRITO;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Logics;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Cyrivel.Data;
using System.Linq;
using System.Reflection;
using System;
using System.Collections.Generic;
using Cyrivel.Core.V1.Logics.Integration.PELVILIX;
using Serilog;
using Microsoft.IdentityModel.Tokens;
using Cyrivel.Api.Middleware;
using System.Data.Entity.Core.EntityClient;
using System.Configuration;
using ConfigurationManager = System.Configuration.ConfigurationManager;
using Serilog.Sinks.MariaDB;
using Serilog.Sinks.MariaDB.Extensions;
using Serilog.Ui.Web;
using Serilog.Ui.MySqlProvider;
using Destructurama;
using Cyrivel.Core.V1.Logics.Integration.OCEAN;
using System.Net.Http;
using Cyrivel.Core.V1.Logics.Integration.STK;
using Z.Dapper.Plus;
using Cyrivel.Core.V1.Logics.Integration.PRILENOR;
using MongoDB.Driver;
using MongoDB.Driver.Core.Configuration;
using RestSharp;
using RestSharp.Authenticators;
using JsonDataClass.Mongo;
using MongoDB.Bson;
using Cyrivel.Core.V1.Logics.Integration.DORVANIX;
using Cyrivel.Core.V1.Logics.Integration.APS;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http.Headers;
using Cyrivel.Core.V1.Logics.Integration.Lannedor;
using Cyrivel.Api.Filters;
using Microsoft.AspNetCore.Rewrite;
using Cyrivel.Core.Logics.Integration.GARVONIA;
using Cyrivel.Core.Development;
using Cyrivel.Api.Hubs;
using Microsoft.AspNetCore.ResponseCompression;
using System.IO.Compression;
using Cyrivel.Core.Services;

namespace Cyrivel.Api
{
    /// <summary>
    /// The host calls the constructor first, then ConfigureServices, then Configure. Anything set
    /// in the constructor, such as the licence and the resilience pipeline, is therefore in place
    /// before any service is registered or any request is handled.
    /// </summary>
    public class Startup
    {
        private readonly IWebHostEnvironment _env;
        /// <summary>
        /// Source for almost every setting read below. The indexer returns null for a missing key,
        /// and the bool.Parse and int.Parse calls later turn a null into an exception that stops
        /// startup.
        /// </summary>
        private readonly IConfiguration _configuration;

        public Startup(IWebHostEnvironment env, IConfiguration configuration)
        {
            _env = env;
            _configuration = configuration;

            // Registers the Dapper Plus licence for the whole process. Doing this in the
            // constructor puts it in place before any bulk operation from the data layer can run.
            var licenseName = "<dapper-plus-license-name>";
            var licenseKey = "<dapper-plus-license-key>";
            DapperPlusManager.AddLicense(licenseName, licenseKey);

            // Builds one resilience pipeline from DapperSettings:RetryAmount, passing the raw
            // configuration string, and installs it statically through SetPipeline. Every call
            // that goes through those extensions then shares it. Setting it in the constructor
            // puts it in place before any request arrives.
            Cyrivel.Core.V2.DeadlockResilience.DapperExtensions.SetPipeline(new Cyrivel.Core.V2.DeadlockResilience.ResiliencePolicyFactory(_configuration["DapperSettings:RetryAmount"]).GetResiliencePipeline());
        }

        public void ConfigureServices(IServiceCollection services)
        {
            /* External service */
            GlobalVariables.Congfigure("CyrivelDataEntities");

            // Serilog configure.
            EntityConnectionStringBuilder entityBuilder = new EntityConnectionStringBuilder(ConfigurationManager.ConnectionStrings["CyrivelDataEntities"].ConnectionString);
            // Replaces the global Log.Logger. The provider connection string is taken out of the
            // EF entity connection string in System.Configuration, not IConfiguration, so log rows
            // go to that same database. Events are written in batches of up to 50, with at most
            // 10000 waiting in memory. The five listed properties map to columns of the same name,
            // and timestamps are stored in local time. The a_web_api_log table is created when
            // absent and is filled by bulk insert.
            Log.Logger = new LoggerConfiguration()
                .Destructure.JsonNetTypes()
                .WriteTo.MariaDB(
                    connectionString: entityBuilder.ProviderConnectionString,
                    batchPostingLimit: 50,
                    queueSizeLimit: 10000,
                    options: new MariaDBSinkOptions
                    {
                        PropertiesToColumnsMapping =
                        {
                            ["RequestType"] = "RequestType",
                            ["RequestBy"] = "RequestBy",
                            ["RequestUser"] = "RequestUser",
                            ["RefNo1"] = "RefNo1",
                            ["RefNo2"] = "RefNo2"
                        },
                        TimestampInUtc = false
                    },
                    tableName: "a_web_api_log",
                    autoCreateTable: true,
                    useBulkInsert: true
                ).CreateLogger();

            // Sends Serilog's internal diagnostics to a handler that ignores them. A failing sink,
            // for example an unreachable database, therefore produces no output anywhere.
            Serilog.Debugging.SelfLog.Enable(msg => { });

            // The log viewer reads from the same connection string and table name that the sink
            // writes to. Renaming the table in one place but not the other leaves the viewer
            // without data.
            services.AddSerilogUi(options =>
            options.UseMySqlServer(entityBuilder.ProviderConnectionString, "a_web_api_log")
            );

            // Built once from the entry assembly and captured by the OrderActionsBy lambda further
            // down, which asks it for a sort key per controller.
            var controllerOrder = new SwaggerControllerOrder<ControllerBase>(Assembly.GetEntryAssembly());

            // Only registers the CORS services. The actual policy is given inline when UseCors is
            // called in Configure.
            services.AddCors();
            // AutoMapper scans only the assemblies already loaded into the AppDomain at this
            // moment. Profiles in an assembly loaded later are not picked up.
            services.AddAutoMapper(AppDomain.CurrentDomain.GetAssemblies());
            // With JsonStringEnumConverter, enums are written as their names instead of numbers,
            // and request bodies may send enum names.
            services.AddControllers()
                .AddJsonOptions(options => options.JsonSerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter()));

            services.AddHttpContextAccessor();
            // Scoped registrations: each HTTP request gets its own instance of these services.
            services.AddScoped<IUserService, UserService>();
            services.AddScoped<ILocalDataService, LocalDataService>();
            services.AddScoped<IJwtService, JwtService>();
            services.AddScoped<IMqttService, MqttService>();
            // Registered after Log.Logger is assigned above, so the value captured here is the
            // MariaDB logger. Moving this line before that assignment would register Serilog's
            // default silent logger instead.
            services.AddSingleton<Serilog.ILogger>(Log.Logger);

            #region --Mongo--
            // The factory runs once, on first resolution, so the whole process shares one
            // MongoClient and its connection pool. Credentials are checked against the admin
            // database.
            services.AddSingleton<IMongoClient>(sp =>
            {
                var mongoClientSettings = new MongoClientSettings
                {
                    Scheme = ConnectionStringScheme.MongoDB,
                    Server = new MongoServerAddress(_configuration["MongoDb:Host"]),
                    Credential = MongoCredential.CreateCredential("admin", "<mongo-username>", "<mongo-password>")
                };

                return new MongoClient(mongoClientSettings);
            });

            // Each request scope gets an IMongoDatabase handle from the shared client, selected by
            // the MongoDb:DB name.
            services.AddScoped<IMongoDatabase>(sp =>
            {
                var mongoClient = sp.GetRequiredService<IMongoClient>();
                var mongoDatabaseName = _configuration["MongoDb:DB"];
                return mongoClient.GetDatabase(mongoDatabaseName);
            });
            #endregion --Mongo--

            #region --Authentication--
            // Bearer becomes the default scheme for authenticate, challenge and fallback. An
            // [Authorize] without a scheme name therefore uses the JWT handler, and a request
            // without a valid token gets its 401 challenge from it.
            services.AddAuthentication(options =>
            {
                options.DefaultAuthenticateScheme = "Bearer";
                options.DefaultChallengeScheme = "Bearer";
                options.DefaultScheme = "Bearer";
            }).AddJwtBearer(options =>
            {
                // SaveToken keeps the raw token in the authentication properties, so it can be
                // read back later in the same request.
                options.SaveToken = true;
                options.RequireHttpsMetadata = false;
                // A token is accepted when its signature verifies against a symmetric key built
                // from the UTF-8 bytes of JWT:SecretKey. Issuer and audience are not checked, and
                // lifetime checking keeps the library default. Whatever issues tokens for this API
                // must sign them with that same secret.
                options.TokenValidationParameters = new TokenValidationParameters()
                {
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    IssuerSigningKey = new SymmetricSecurityKey
                    (System.Text.Encoding.UTF8.GetBytes(_configuration["JWT:SecretKey"]))
                };
            });
            #endregion --Authentication--

            #region --Swagger--
            services.AddSwaggerGen(swagger =>
            {
                // The document and schema filters run on every generated document.
                // EnableAnnotations lets Swashbuckle attributes on actions and models add
                // summaries and metadata.
                swagger.DocumentFilter<AnnotationsDocumentFilter>();
                swagger.SchemaFilter<AddExtensionPropertyFilter>();
                swagger.EnableAnnotations();

                // Two documents, v1 and v2, are generated. Swashbuckle's default selection decides
                // which actions land in each, and the UI configured in Configure lists only v1.
                swagger.SwaggerDoc("v1", new Microsoft.OpenApi.Models.OpenApiInfo
                {
                    Title = "Cyrivel API",
                    Version = "V1"
                });

                swagger.SwaggerDoc("v2", new Microsoft.OpenApi.Models.OpenApiInfo
                {
                    Title = "Cyrivel API",
                    Version = "V2"
                });

                // The header is named Authorization and uses the ApiKey scheme type. The UI
                // therefore sends the text exactly as typed, so users must include the Bearer
                // prefix themselves, as the description explains.
                swagger.AddSecurityDefinition("Bearer", new Microsoft.OpenApi.Models.OpenApiSecurityScheme
                {
                    Name = "Authorization",
                    Type = Microsoft.OpenApi.Models.SecuritySchemeType.ApiKey,
                    Scheme = "Bearer",
                    BearerFormat = "JWT",
                    In = Microsoft.OpenApi.Models.ParameterLocation.Header,
                    Description = "Enter 'Bearer' [space] and then your valid token in the text input below.\r\n\r\nExample: \"Bearer eyJhbGciOiJIUzI1NiIsInR5cCI6IkpXVCJ9\"",

                });

                // A second header, X-API-Key, is documented next to Bearer so the UI offers an
                // input for both.
                swagger.AddSecurityDefinition("ApiKey", new Microsoft.OpenApi.Models.OpenApiSecurityScheme
                {
                    Name = "X-API-Key",
                    Type = Microsoft.OpenApi.Models.SecuritySchemeType.ApiKey,
                    Scheme = "ApiKeyScheme",
                    Description = "",
                    In = Microsoft.OpenApi.Models.ParameterLocation.Header,
                });
                // Both references sit in one requirement object. In OpenAPI, schemes listed in the
                // same object are required together, and a top-level requirement applies to every
                // operation. The empty string arrays mean no scopes are requested.
                swagger.AddSecurityRequirement(new Microsoft.OpenApi.Models.OpenApiSecurityRequirement
                   {
                       {
                           new Microsoft.OpenApi.Models.OpenApiSecurityScheme
                           {
                               Reference = new Microsoft.OpenApi.Models.OpenApiReference
                               {
                                   Type = Microsoft.OpenApi.Models.ReferenceType.SecurityScheme,
                                   Id = "Bearer"
                               }
                           },
                           new string[0]
                       },
                       {
                           new Microsoft.OpenApi.Models.OpenApiSecurityScheme
                           {
                               Reference = new Microsoft.OpenApi.Models.OpenApiReference
                               {
                                   Type = Microsoft.OpenApi.Models.ReferenceType.SecurityScheme,
                                   Id = "ApiKey"
                               }
                           },
                           new string[0]
                       }
                  });

                // Actions are ordered by the string form of their controller's sort key.
                // Controllers therefore appear in the order SwaggerControllerOrder assigns, not
                // alphabetically by route.
                swagger.OrderActionsBy((apiDesc) => $"{controllerOrder.SortKey(apiDesc.ActionDescriptor.RouteValues["controller"])}");
                // Reads Cyrivel.Api.xml from the application base folder, so the build must emit
                // that file. Controller-level summaries are left out of the documents.
                swagger.IncludeXmlComments(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cyrivel.Api.xml"), includeControllerXmlComments: false);
            });
            #endregion --Swagger--

            #region --Compress and Cache--

            // Optimal gives smaller output than Fastest at the cost of more CPU per response. The
            // same level is used for Gzip below.
            services.Configure<BrotliCompressionProviderOptions>(options =>
            {
                options.Level = CompressionLevel.Optimal;
            });

            services.Configure<GzipCompressionProviderOptions>(options =>
            {
                options.Level = CompressionLevel.Optimal;
            });

            // Compression also applies over HTTPS. Brotli is added before Gzip, so it wins when a
            // client accepts both with equal preference. Only the default MIME types are
            // compressed.
            services.AddResponseCompression(options =>
            {
                options.EnableForHttps = true;
                options.Providers.Add<BrotliCompressionProvider>();
                options.Providers.Add<GzipCompressionProvider>();
                options.MimeTypes = ResponseCompressionDefaults.MimeTypes;
            });

            #endregion --Compress and Cache--

            services.AddApplicationInsightsTelemetry();

            // No BaseAddress is set on this client, so requests through it need absolute URIs. The
            // Host header is forced to host:port from the Valrito settings, so Host srv and Port
            // 8001 give "srv:8001". Each client gets a plain HttpClientHandler with default
            // settings.
            services.AddHttpClient("MonitorErpApi").ConfigurePrimaryHttpMessageHandler(() =>
            {
                return new HttpClientHandler();
            }).ConfigureHttpClient(client =>
            {
                client.DefaultRequestHeaders.Host = _configuration["Valrito:URISettings:Host"] + ":" + _configuration["Valrito:URISettings:Port"];
                client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            });

            #region --HTTPClientForSAPAPI--
            // Typed client: the factory hands SAPApi an HttpClient that already points at the
            // configured scheme, host and port and carries the X-Api-Key header.
            services.AddHttpClient<SAPApi>(client =>
            {
                // int.TryParse leaves port at 0 when the setting is missing or not a number, and
                // that 0 is passed to UriBuilder unchanged. The same holds for every client below
                // that parses a port this way.
                int port;
                int.TryParse(_configuration["Dorvanix:SAP:URISettings:Port"], out port);

                UriBuilder uriBuilder = new UriBuilder
                {
                    Scheme = _configuration["Dorvanix:SAP:URISettings:Scheme"],
                    Host = _configuration["Dorvanix:SAP:URISettings:Host"],
                    Port = port,
                };
                client.BaseAddress = uriBuilder.Uri;
                client.DefaultRequestHeaders.Add("X-Api-Key", _configuration["Dorvanix:SAP:AuthSettings:ApiKey"]);
            });
            #endregion --HTTPClientForSAPAPI--

            #region --HTTPClientForDorvanixSAP--
            // Uses the same settings as the typed SAPApi client above, but is registered by name
            // so it can be obtained through IHttpClientFactory.CreateClient. A change to one of
            // these registrations does not carry over to the other.
            services.AddHttpClient(ExternalApiCaller.DorvanixSapHttpClientName, client =>
            {
                int port;
                int.TryParse(_configuration["Dorvanix:SAP:URISettings:Port"], out port);

                UriBuilder uriBuilder = new UriBuilder
                {
                    Scheme = _configuration["Dorvanix:SAP:URISettings:Scheme"],
                    Host = _configuration["Dorvanix:SAP:URISettings:Host"],
                    Port = port,
                };
                client.BaseAddress = uriBuilder.Uri;
                client.DefaultRequestHeaders.Add("X-Api-Key", _configuration["Dorvanix:SAP:AuthSettings:ApiKey"]);
            });
            #endregion --HTTPClientForDorvanixSAP

            #region --HTTPClientForDorvanixSAPTest--
            // Same pattern, but reading the separate Dorvanix:SAPTest section. A test endpoint
            // with its own key can therefore be configured next to the live one.
            services.AddHttpClient(ExternalApiCaller.DorvanixSapTestHttpClientName, client =>
            {
                int port;
                int.TryParse(_configuration["Dorvanix:SAPTest:URISettings:Port"], out port);

                var uriBuilder = new UriBuilder
                {
                    Scheme = _configuration["Dorvanix:SAPTest:URISettings:Scheme"],
                    Host = _configuration["Dorvanix:SAPTest:URISettings:Host"],
                    Port = port,
                };
                client.BaseAddress = uriBuilder.Uri;
                client.DefaultRequestHeaders.Add("X-Api-Key", _configuration["Dorvanix:SAPTest:AuthSettings:ApiKey"]);
            });
            #endregion --HTTPClientForDorvanixSAPTest--

            #region --HTTPClientForDorvanixWMS--
            // WMS15 and WMS21 share identical setup code but read separate sections, so each has
            // its own host, port and key.
            services.AddHttpClient(ExternalApiCaller.DorvanixWms15HttpClientName, client =>
            {
                int port;
                int.TryParse(_configuration["Dorvanix:WMS15:URISettings:Port"], out port);

                UriBuilder uriBuilder = new UriBuilder
                {
                    Scheme = _configuration["Dorvanix:WMS15:URISettings:Scheme"],
                    Host = _configuration["Dorvanix:WMS15:URISettings:Host"],
                    Port = port,
                };
                client.BaseAddress = uriBuilder.Uri;
                client.DefaultRequestHeaders.Add("X-Api-Key", _configuration["Dorvanix:WMS15:AuthSettings:ApiKey"]);
            });
            services.AddHttpClient(ExternalApiCaller.DorvanixWms21HttpClientName, client =>
            {
                int port;
                int.TryParse(_configuration["Dorvanix:WMS21:URISettings:Port"], out port);

                UriBuilder uriBuilder = new UriBuilder
                {
                    Scheme = _configuration["Dorvanix:WMS21:URISettings:Scheme"],
                    Host = _configuration["Dorvanix:WMS21:URISettings:Host"],
                    Port = port,
                };
                client.BaseAddress = uriBuilder.Uri;
                client.DefaultRequestHeaders.Add("X-Api-Key", _configuration["Dorvanix:WMS21:AuthSettings:ApiKey"]);
            });
            #endregion --HTTPClientForDorvanixWMS--

            #region --HTTPClientForLeatherware--
            // Here and in ApsLmsApi, the configured key goes into the Authorization header
            // verbatim. This code adds no scheme prefix.
            services.AddHttpClient("POCApi", client =>
            {
                int port;
                int.TryParse(_configuration["POC:Leatherware:URISettings:Port"], out port);

                UriBuilder uriBuilder = new UriBuilder
                {
                    Scheme = _configuration["POC:Leatherware:URISettings:Scheme"],
                    Host = _configuration["POC:Leatherware:URISettings:Host"],
                    Port = port,
                };
                client.BaseAddress = uriBuilder.Uri;
                client.DefaultRequestHeaders.Add("Authorization", _configuration["POC:Leatherware:AuthSettings:ApiKey"]);
            });
            #endregion --HTTPClientForLeatherware--

            #region --HTTPClientForApsErpApi--
            // Scoped: a new instance of each APS service per request.
            services.AddScoped<ApsSalesOrderService>();
            services.AddScoped<ApsDeliveryOrderService>();
            services.AddScoped<ApsItemMasterService>();
            // Registered with neither a base address nor default headers. Any request made through
            // it has to supply the full URI and its own headers.
            services.AddHttpClient("ApsErpApi", client =>
            {
            });
            #endregion --HTTPClientForApsErpApi--

            #region --HTTPClientForApsLmsApi--
            services.AddHttpClient("ApsLmsApi", client =>
            {
                int port;
                int.TryParse(_configuration["APS:LMS:URISettings:Port"], out port);

                UriBuilder uriBuilder = new UriBuilder
                {
                    Scheme = _configuration["APS:LMS:URISettings:Scheme"],
                    Host = _configuration["APS:LMS:URISettings:Host"],
                    Port = port,
                };
                client.BaseAddress = uriBuilder.Uri;
                client.DefaultRequestHeaders.Add("Authorization", _configuration["APS:LMS:AuthSettings:ApiKey"]);
            });
            #endregion --HTTPClientForApsLmsApi--

            #region --HTTPClientForLannedor--
            // Shapes the headers the same way as the MonitorErpApi client, but from the Lannedor
            // section. The order of ConfigureHttpClient and ConfigurePrimaryHttpMessageHandler
            // does not matter, because the factory applies both whenever it creates a client.
            services.AddHttpClient(LannedorMonitorErpApi.HttpClientName, client =>
            {
                client.DefaultRequestHeaders.Host = _configuration["Lannedor:URISettings:Host"] + ":" + _configuration["Lannedor:URISettings:Port"];
                client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            }).ConfigurePrimaryHttpMessageHandler(() =>
            {
                return new HttpClientHandler();
            });
            // These statics are assigned during ConfigureServices, earlier than the other
            // integration settings that Configure assigns. They already hold their values when the
            // service provider is built.
            LannedorMonitorErpApi.Username = _configuration["Lannedor:AuthSettings:Username"];
            LannedorMonitorErpApi.Password = _configuration["Lannedor:AuthSettings:Password"];
            LannedorMonitorErpApi.Scheme = _configuration["Lannedor:URISettings:Scheme"];
            LannedorMonitorErpApi.Host = _configuration["Lannedor:URISettings:Host"];
            LannedorMonitorErpApi.Port = _configuration["Lannedor:URISettings:Port"];
            LannedorMonitorErpApi.LanguageCode = _configuration["Lannedor:URISettings:LanguageCode"];
            LannedorMonitorErpApi.CompanyNumber = _configuration["Lannedor:URISettings:CompanyNumber"];
            LannedorMonitorErpApi.AuthEndpoint = _configuration["Lannedor:URISettings:AuthEndpoint"];
            LannedorMonitorErpApi.GetWarehousesEndpoint = _configuration["Lannedor:URISettings:GetWarehousesEndpoint"];
            LannedorMonitorErpApi.GetSuppliersEndpoint = _configuration["Lannedor:URISettings:GetSuppliersEndpoint"];
            LannedorMonitorErpApi.GetCustomersEndpoint = _configuration["Lannedor:URISettings:GetCustomersEndpoint"];
            LannedorMonitorErpApi.GetPartsEndpoint = _configuration["Lannedor:URISettings:GetPartsEndpoint"];
            LannedorMonitorErpApi.GetProductGroupsEndpoint = _configuration["Lannedor:URISettings:GetProductGroupsEndpoint"];
            LannedorMonitorErpApi.GetPurchaseOrdersEndpoint = _configuration["Lannedor:URISettings:GetPurchaseOrdersEndpoint"];
            LannedorMonitorErpApi.GetPurchaseOrderRowsEndpoint = _configuration["Lannedor:URISettings:GetPurchaseOrderRowsEndpoint"];
            LannedorMonitorErpApi.ReportArrivalsEndpoint = _configuration["Lannedor:URISettings:ReportArrivalsEndpoint"];
            LannedorMonitorErpApi.ReportDeliveriesEndpoint = _configuration["Lannedor:URISettings:ReportDeliveriesEndpoint"];
            LannedorMonitorErpApi.GetCustomerOrdersEndpoint = _configuration["Lannedor:URISettings:GetCustomerOrdersEndpoint"];
            LannedorMonitorErpApi.GetCustomerOrderRowsEndpoint = _configuration["Lannedor:URISettings:GetCustomerOrderRowsEndpoint"];
            LannedorMonitorErpApi.GetPartLocationsEndpoint = _configuration["Lannedor:URISettings:GetPartLocationsEndpoint"];
            LannedorMonitorErpApi.UnplannedArrivalStockMovementEndpoint = _configuration["Lannedor:URISettings:UnplannedArrivalStockMovementEndpoint"];
            LannedorMonitorErpApi.UnplannedWithdrawalStockMovementEndpoint = _configuration["Lannedor:URISettings:UnplannedWithdrawalStockMovementEndpoint"];
            LannedorMonitorErpApi.GetEntityChangeLogsEndpoint = _configuration["Lannedor:URISettings:GetEntityChangeLogsEndpoint"];
            LannedorMonitorErpApi.GetUnplannedStockMovementReasonCodesEndpoint = _configuration["Lannedor:URISettings:GetUnplannedStockMovementReasonCodesEndpoint"];
            // This line reads the key AddCustomerOrderInvoiceRow, without the Endpoint suffix that
            // the other keys in this block carry. The setting must use exactly that name.
            LannedorMonitorErpApi.AddCustomerOrderInvoiceRowEndpoint = _configuration["Lannedor:URISettings:AddCustomerOrderInvoiceRow"];
            #endregion --HTTPClientForLannedor--

            #region --SignalR--
            // Registers SignalR services. The hubs themselves are mapped near the end of
            // Configure.
            services.AddSignalR();
            #endregion --SignalR--
        }

        /// <summary>
        /// Runs once while the pipeline is built. The middleware calls below run for each request
        /// in the order written. The code after the first UseEndpoints adds no middleware: it
        /// prepares MongoDB, fills static settings and maps the hubs.
        /// </summary>
        public async void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            // Set up static HttpClientFactory provider
            HttpClientFactoryProvider.HttpClientFactory = app.ApplicationServices.GetRequiredService<IHttpClientFactory>();

            #region --Swagger--
            // bool.Parse accepts only "true" or "false", ignoring case. A missing or other value
            // throws and stops startup.
            var swaggerUiEnabled = bool.Parse(_configuration["ApplicationSettings:SwaggerUIEnabled"]);
            if (swaggerUiEnabled)
            {
                // Static files are served only while the UI is enabled. They provide the
                // custom.css and custom.js injected into the UI below, from the default web root.
                app.UseStaticFiles();

                app.UseSwagger();
                app.UseSwaggerUI(c =>
                {
                    // Only the v1 document is listed in the UI. The v2 document is still generated
                    // and stays reachable at /swagger/v2/swagger.json.
                    c.SwaggerEndpoint("/swagger/v1/swagger.json", "Cyrivel.Api v1");
                    c.InjectStylesheet("/css/custom.css", "screen");
                    c.InjectJavascript("/js/custom.js", "text/javascript");
                    // Must match the redirect target below, so that requests to the root URL land
                    // on the UI.
                    c.RoutePrefix = "swagger";
                    c.DocumentTitle = "Cyrivel IMS Public Api Connector";
                    // All operation groups start collapsed when the UI opens.
                    c.DocExpansion(Swashbuckle.AspNetCore.SwaggerUI.DocExpansion.None);
                }
                );
            }
            #endregion --Swagger--

            var options = new RewriteOptions();
            // The pattern ^$ matches only the root path, because the rewrite middleware drops the
            // leading slash. It answers with a redirect to swagger, a 302 by default, even when
            // the Swagger UI is switched off.
            options.AddRedirect("^$", "swagger");
            app.UseRewriter(options);

            // UseRouting selects the endpoint first, so CORS, authentication and authorization can
            // inspect it. UseEndpoints has to come after all of them.
            app.UseRouting();

            // Any origin, method and header is allowed for every endpoint, and no credentials
            // option is set.
            app.UseCors(x => x
                .AllowAnyOrigin()
                .AllowAnyMethod()
                .AllowAnyHeader()
            );

            // Authentication fills HttpContext.User from the Bearer token before authorization
            // evaluates [Authorize]. In the reverse order, authorization would see an empty user.
            app.UseAuthentication();
            app.UseAuthorization();

            // Middleware to return status code in Response body
            app.UseStatusCodePages();

            // Custom Middleware
            app.UseMiddleware<RequestResponseLoggingMiddleware>();
            // The custom middleware runs after authentication and authorization, in the order
            // listed. The logging middleware wraps the error handler, which in turn wraps the JWT
            // middleware and everything after it.
            app.UseMiddleware<ErrorHandlerMiddleware>();
            app.UseMiddleware<JWTMiddleware>();

            // Serves the log viewer under /log. Each viewer request is checked by
            // CustomAuthorizeFilter, defined below.
            app.UseSerilogUi(options =>
            {
                options.RoutePrefix = "log";
                options.Authorization.AuthenticationType = AuthenticationType.Jwt;
                options.Authorization.Filters = new[] { new CustomAuthorizeFilter() };
            });

            // Maps the attribute-routed controllers. These are the endpoints that the middleware
            // above runs in front of.
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
            });

            #region --Mongo--
            // A second MongoClient is built here from the same settings as the DI singleton. It is
            // used only for the startup check and the index creation below.
            MongoClientSettings mongoClientSettings = new MongoClientSettings
            {
                Scheme = ConnectionStringScheme.MongoDB,
                Server = new MongoServerAddress(_configuration["MongoDb:Host"]),
                Credential = MongoCredential.CreateCredential("admin", "<mongo-username>", "<mongo-password>")
            };
            var mongoClient = new MongoClient(mongoClientSettings);
            string mongoDatabaseName = _configuration["MongoDb:DB"];
            var mongoDatabase = mongoClient.GetDatabase(mongoDatabaseName);
            // Wait(1000) returns true only when the ping finishes within one second. A slower or
            // absent server skips index setup and startup continues. A ping that faults within
            // that second surfaces as an exception thrown from Wait.
            var isEnabled = mongoDatabase.RunCommandAsync((Command<BsonDocument>)"{ping:1}").Wait(1000);
            if (isEnabled)
            {
                #region --MongoIndex--
                // Creates an ascending index on PosId in a_rfid_raw. Calling CreateOne on every
                // start with the same keys and options leaves an existing identical index as it
                // is.
                var collection = mongoDatabase.GetCollection<RawSerialModel>("a_rfid_raw");
                var indexKeysDefinition = Builders<RawSerialModel>.IndexKeys.Ascending(x => x.PosId);
                collection.Indexes.CreateOne(new CreateIndexModel<RawSerialModel>(indexKeysDefinition));

                // Unique index on Epc. Writes that would repeat an Epc in a_item_serial are
                // rejected, and creating the index throws if the collection already holds
                // duplicate Epc values.
                var serialModelCollection = mongoDatabase.GetCollection<SerialModel>("a_item_serial");
                var serialModelIndexKeysDefinition = Builders<SerialModel>.IndexKeys.Ascending(x => x.Epc);
                serialModelCollection.Indexes.CreateOne(new CreateIndexModel<SerialModel>(serialModelIndexKeysDefinition,
                       new CreateIndexOptions { Unique = true }));

                var antiTheftLogModelCollection = mongoDatabase.GetCollection<AntiTheftLogModel>("a_anti_theft_log");

                #endregion --MongoIndex--
            }
            #endregion --Mongo--

            #region --Helper--
            // The unqualified EmailHelper is resolved without Cyrivel.Core.Helpers in scope, so it
            // is a different type from Cyrivel.Core.Helpers.EmailHelper, and both receive the same
            // SMTP settings. int.Parse and bool.Parse throw when a value is missing or malformed.
            EmailHelper.Sender = _configuration["SMTP:SMTPAccount"];
            EmailHelper.Password = _configuration["SMTP:SMTPPassword"];
            EmailHelper.Host = _configuration["SMTP:SMTPHost"];
            EmailHelper.Port = int.Parse(_configuration["SMTP:SMTPPort"]);
            // The SSL flag is read from the key SMTPEnabledSMTP.
            EmailHelper.EnableSSL = bool.Parse(_configuration["SMTP:SMTPEnabledSMTP"]);

            Cyrivel.Core.Helpers.EmailHelper.Sender = _configuration["SMTP:SMTPAccount"];
            Cyrivel.Core.Helpers.EmailHelper.Password = _configuration["SMTP:SMTPPassword"];
            Cyrivel.Core.Helpers.EmailHelper.Host = _configuration["SMTP:SMTPHost"];
            Cyrivel.Core.Helpers.EmailHelper.Port = int.Parse(_configuration["SMTP:SMTPPort"]);
            Cyrivel.Core.Helpers.EmailHelper.EnableSSL = bool.Parse(_configuration["SMTP:SMTPEnabledSMTP"]);

            // Sets the app-update statics on the AclHelper resolved through the using directives.
            // The Cyrivel.Core.Helpers variant gets the same values in the ABJ region.
            AclHelper.UpdateApkOnline = bool.Parse(_configuration["MobileAPP:UpdateOnline"]);
            AclHelper.UpdateApkUrl = _configuration["MobileAPP:ApkUrl"];
            AclHelper.UpdateApkUrl2 = _configuration["MobileAPP:ApkUrl2"];
            #endregion --Helper--

            #region --SyncDatabase--
            // The edge sync flags are parsed strictly, so a missing EdgeSettings value stops
            // startup with an exception. The master and slave URLs are copied as given.
            SyncDatabase.IsMaster = bool.Parse(_configuration["EdgeSettings:IsMaster"]);
            SyncDatabase.AllowOverride = bool.Parse(_configuration["EdgeSettings:AllowOverride"]);
            SyncDatabase.CompressedTransmission = bool.Parse(_configuration["EdgeSettings:CompressedTransmission"]);
            SyncDatabase.MasterApiUrl = _configuration["EdgeSettings:MasterApiUrl"];
            SyncDatabase.SlaveApiUrl = _configuration["EdgeSettings:SlaveApiUrl"];
            #endregion --SyncDatabase--

            #region --ABJ--
            // Repeats the MobileAPP values for Cyrivel.Core.Helpers.AclHelper, a separate type
            // from the AclHelper set in the Helper region.
            Cyrivel.Core.Helpers.AclHelper.UpdateApkOnline = bool.Parse(_configuration["MobileAPP:UpdateOnline"]);
            Cyrivel.Core.Helpers.AclHelper.UpdateApkUrl = _configuration["MobileAPP:ApkUrl"];
            Cyrivel.Core.Helpers.AclHelper.UpdateApkUrl2 = _configuration["MobileAPP:ApkUrl2"];

            // Copies the ABJ realm, the token and token secret, the consumer key and consumer
            // secret, and the base URL into statics. Nothing here checks them, so a missing key
            // leaves its property null.
            OracleNetSuiteAPI.Realm = _configuration["ABJ:Realm"];
            OracleNetSuiteAPI.Token = _configuration["ABJ:Token"];
            OracleNetSuiteAPI.TokenSecret = _configuration["ABJ:TokenSecret"];
            OracleNetSuiteAPI.ConsumerKey = _configuration["ABJ:ConsumerKey"];
            OracleNetSuiteAPI.ConsumerSecret = _configuration["ABJ:ConsumerSecret"];
            OracleNetSuiteAPI.BaseUrl = _configuration["ABJ:BaseUrl"];
            #endregion --ABJ--

            #region --pelvilix--
            #region General
            // Base URI, port and token endpoint, then the client and user credentials used to
            // request tokens. The port stays a string here.
            PelvilixAPI.BaseURI = _configuration["Pelvilix:URISettings:BaseUri"];
            PelvilixAPI.Port = _configuration["Pelvilix:URISettings:Port"];
            PelvilixAPI.TokenEndpoint = _configuration["Pelvilix:URISettings:TokenEndpoint"];

            PelvilixAPI.ClientID = _configuration["Pelvilix:AuthSettings:ClientId"];
            PelvilixAPI.ClientSecret = _configuration["Pelvilix:AuthSettings:ClientSecret"];
            PelvilixAPI.Token_Username = _configuration["Pelvilix:AuthSettings:Username"];
            PelvilixAPI.Token_Password = _configuration["Pelvilix:AuthSettings:Password"];
            #endregion

            #region Inbound API
            // Endpoint paths grouped as inbound, each read from its own Pelvilix:URISettings key.
            PelvilixAPI.AddWhsHeadEndpoint = _configuration["Pelvilix:URISettings:AddWhsHeadEndpoint"];
            PelvilixAPI.AddWhsPackEndpoint = _configuration["Pelvilix:URISettings:AddWhsPackEndpoint"];
            PelvilixAPI.AddWhsLineEndpoint = _configuration["Pelvilix:URISettings:AddWhsLineEndpoint"];
            PelvilixAPI.PrcWhsTranEndpoint = _configuration["Pelvilix:URISettings:PrcWhsTranEndpoint"];
            #endregion

            #region Outbound API
            // Endpoint paths grouped as outbound, from the same Pelvilix:URISettings section.
            PelvilixAPI.AddDOEndpoint = _configuration["Pelvilix:URISettings:AddDOEndpoint"];
            PelvilixAPI.AddDOPickEndpoint = _configuration["Pelvilix:URISettings:AddDOPickEndpoint"];
            PelvilixAPI.AddPOReceiptEndpoint = _configuration["Pelvilix:URISettings:AddPOReceiptEndpoint"];
            PelvilixAPI.FinishMarkEndpoint = _configuration["Pelvilix:URISettings:FinishMarkEndpoint"];
            #endregion

            #region PH
            // Two list endpoints, grouped under PH.
            PelvilixAPI.LstDOHeadEndpoint = _configuration["Pelvilix:URISettings:LstDOHeadEndpoint"];
            PelvilixAPI.LstGetDELEndpoint = _configuration["Pelvilix:URISettings:LstGetDELEndpoint"];
            #endregion
            #endregion --pelvilix--

            #region --Pelvilix functions, print, realtime and alert services--
            // Base URIs and endpoints for the function, print, realtime and alert helpers, each
            // read from its own configuration section.
            Cyrivel.Core.V2.Helpers.PelvilixFunctionHelper.BaseUri = _configuration["Pelvilix:FunctionSettings:BaseUri"];
            Cyrivel.Core.V2.Helpers.PelvilixFunctionHelper.CreateSubWarehouseTransferPickingEndpoint = _configuration["Pelvilix:FunctionSettings:CreateSubWarehouseTransferPickingEndpoint"];
            Cyrivel.Core.V2.Helpers.PelvilixFunctionHelper.RemovePickingOrderEndpoint = _configuration["Pelvilix:FunctionSettings:RemovePickingOrderEndpoint"];
            Cyrivel.Core.V2.Helpers.PelvilixFunctionHelper.UpdatePickingOrderEndpoint = _configuration["Pelvilix:FunctionSettings:UpdatePickingOrderEndpoint"];
            Cyrivel.Core.Helpers.StandardHelper.PrintServiceBaseUri = _configuration["PrintService:URISettings:BaseUri"];
            Cyrivel.Core.Helpers.StandardHelper.PrintTransferDOEndpoint = _configuration["PrintService:URISettings:PrintTransferDOEndpoint"];
            Cyrivel.Core.V2.Helpers.APIService.BaseUri = _configuration["RealtimeService:URISettings:BaseUri"];
            Cyrivel.Core.V2.Helpers.AlertHelper.BaseUri = _configuration["AlertService:URISettings:BaseUri"];
            Cyrivel.Core.V2.Helpers.AlertHelper.NotifyV1Endpoint = _configuration["AlertService:URISettings:NotifyV1Endpoint"];
            #endregion

            #region --Ocean--
            // The base URL and the key must be assigned before restClientOptions is built below.
            // RestClientOptions and JwtAuthenticator take their values at construction, so later
            // changes to BaseUrI or ApiKey do not reach the stored client.
            SmartApi.BaseUrI = _configuration["Ocean:URISettings:BaseUri"];

            SmartApi.GetSkuEndPoint = _configuration["Ocean:URISettings:GetSkuEndPoint"];
            SmartApi.GetWarehouseEndPoint = _configuration["Ocean:URISettings:GetWarehouseEndPoint"];
            SmartApi.GetAdjustmentTypeEndPoint = _configuration["Ocean:URISettings:GetAdjustmentTypeEndPoint"];
            SmartApi.GetCustomerSalesOrdersSimpleEndPoint = _configuration["Ocean:URISettings:GetCustomerSalesOrdersSimpleEndPoint"];
            SmartApi.GetCustomerInvoicesSimpleEndPoint = _configuration["Ocean:URISettings:GetCustomerInvoicesSimpleEndPoint"];
            SmartApi.PostCreateCustomerDeliveryOrderSimpleEndPoint = _configuration["Ocean:URISettings:PostCreateCustomerDeliveryOrderSimpleEndPoint"];
            SmartApi.PostCreateCustomerInvoiceEndPoint = _configuration["Ocean:URISettings:PostCreateCustomerInvoiceEndPoint"];
            SmartApi.PostCreateStockAdjustmentRFIDSimpleEndPoint = _configuration["Ocean:URISettings:PostCreateStockAdjustmentRFIDSimpleEndPoint"];
            SmartApi.PostCreateStockAdjustmentSimpleEndPoint = _configuration["Ocean:URISettings:PostCreateStockAdjustmentSimpleEndPoint"];
            SmartApi.PostCreateSupplierGoodsReceiveNoteSimpleEndPoint = _configuration["Ocean:URISettings:PostCreateSupplierGoodsReceiveNoteSimpleEndPoint"];
            SmartApi.PostCreateSupplierGoodsReturnNoteSimpleEndPoint = _configuration["Ocean:URISettings:PostCreateSupplierGoodsReturnNoteSimpleEndPoint"];
            SmartApi.PostCreateStockTransitSimpleEndPoint = _configuration["Ocean:URISettings:PostCreateStockTransitSimpleEndPoint"];
            SmartApi.PostCreateStockTransferSimpleEndPoint = _configuration["Ocean:URISettings:PostCreateStockTransferSimpleEndPoint"];
            SmartApi.PostCreateStockReceiveSimpleEndPoint = _configuration["Ocean:URISettings:PostCreateStockReceiveSimpleEndPoint"];
            SmartApi.PostCreateStockTakeSimpleEndPoint = _configuration["Ocean:URISettings:PostCreateStockTakeSimpleEndPoint"];

            SmartApi.ApiKey = _configuration["Ocean:AuthSettings:ApiKey"];

            // MaxTimeout is in milliseconds, so 180000 allows three minutes per request.
            // JwtAuthenticator adds "Authorization: Bearer " followed by the key to each request.
            SmartApi.restClientOptions = new RestClientOptions(SmartApi.BaseUrI)
            {
                MaxTimeout = 180000,
                Authenticator = new JwtAuthenticator(SmartApi.ApiKey)
            };
            // One RestClient is stored statically and reused for every call made through it.
            SmartApi.restClient = new RestClient(SmartApi.restClientOptions);
            #endregion --Ocean--

            #region --STK--
            // Same construction order as the Ocean block: the base URL and key first, then the
            // options, then the client.
            XilnexApi.BaseUrI = _configuration["STK:URISettings:BaseUri"];

            XilnexApi.GetSkuEndPoint = _configuration["STK:URISettings:GetSkuEndPoint"];
            XilnexApi.GetPOEndPoint = _configuration["STK:URISettings:GetPOEndPoint"];
            XilnexApi.GetPOByIdEndPoint = _configuration["STK:URISettings:GetPOByIdEndPoint"];
            XilnexApi.GetWarehouseEndPoint = _configuration["STK:URISettings:GetWarehouseEndPoint"];
            XilnexApi.GetTransferNoteEndPoint = _configuration["STK:URISettings:GetTransferNoteEndPoint"];

            XilnexApi.PostGoodsReceivingEndPoint = _configuration["STK:URISettings:PostGoodsReceivingEndPoint"];
            XilnexApi.PostGoodsIssuanceEndPoint = _configuration["STK:URISettings:PostGoodsIssuanceEndPoint"];
            XilnexApi.PostStockAdjustmentEndPoint = _configuration["STK:URISettings:PostStockAdjustmentEndPoint"];
            XilnexApi.CancelTransferNoteEndPoint = _configuration["STK:URISettings:CancelTransferNoteEndPoint"];

            XilnexApi.ApiKey = _configuration["STK:AuthSettings:ApiKey"];
            XilnexApi.AppId = _configuration["STK:AuthSettings:appid"];
            XilnexApi.Auth = _configuration["STK:AuthSettings:Auth"];

            // Three-minute timeout and a Bearer header from ApiKey, as in the Ocean block.
            XilnexApi.restClientOptions = new RestClientOptions(XilnexApi.BaseUrI)
            {
                MaxTimeout = 180000,
                Authenticator = new JwtAuthenticator(XilnexApi.ApiKey)
            };
            XilnexApi.restClient = new RestClient(XilnexApi.restClientOptions);
            // The appid and auth values go out on every request as default headers, alongside the
            // Bearer header from the authenticator.
            XilnexApi.restClient.AddDefaultHeader("appid", XilnexApi.AppId);
            XilnexApi.restClient.AddDefaultHeader("auth", XilnexApi.Auth);
            #endregion --STK--

            #region --PRILENOR--
            // Only strings are stored for PRILENOR. No client is built here.
            PetabytesApi.BaseUrI = _configuration["PRILENOR:URISettings:BaseUri"];

            PetabytesApi.UpdateReceivingEndPoint = _configuration["PRILENOR:URISettings:UpdateReceivingEndPoint"];
            PetabytesApi.UpdatePickingEndPoint = _configuration["PRILENOR:URISettings:UpdatePickingEndPoint"];
            PetabytesApi.UpdateDeliveryEndPoint = _configuration["PRILENOR:URISettings:UpdateDeliveryEndPoint"];
            PetabytesApi.UpdateReturnEndPoint = _configuration["PRILENOR:URISettings:UpdateReturnEndPoint"];
            PetabytesApi.UpdateDisposalEndPoint = _configuration["PRILENOR:URISettings:UpdateDisposalEndPoint"];
            PetabytesApi.UpdateWriteOffEndPoint = _configuration["PRILENOR:URISettings:UpdateWriteOffEndPoint"];
            PetabytesApi.ApiKey = _configuration["PRILENOR:AuthSettings:ApiKey"];
            #endregion --PRILENOR--

            #region --Valrito--
            // These statics read the same Valrito keys that the MonitorErpApi named client uses
            // for its Host header in ConfigureServices.
            MonitorErpApi.Username = _configuration["Valrito:AuthSettings:Username"];
            MonitorErpApi.Password = _configuration["Valrito:AuthSettings:Password"];
            MonitorErpApi.Scheme = _configuration["Valrito:URISettings:Scheme"];
            MonitorErpApi.Host = _configuration["Valrito:URISettings:Host"];
            MonitorErpApi.Port = _configuration["Valrito:URISettings:Port"];
            MonitorErpApi.LanguageCode = _configuration["Valrito:URISettings:LanguageCode"];
            MonitorErpApi.CompanyNumber = _configuration["Valrito:URISettings:CompanyNumber"];
            MonitorErpApi.AuthEndpoint = _configuration["Valrito:URISettings:AuthEndpoint"];
            MonitorErpApi.GetWarehousesEndpoint = _configuration["Valrito:URISettings:GetWarehousesEndpoint"];
            MonitorErpApi.GetSuppliersEndpoint = _configuration["Valrito:URISettings:GetSuppliersEndpoint"];
            MonitorErpApi.GetCustomersEndpoint = _configuration["Valrito:URISettings:GetCustomersEndpoint"];
            MonitorErpApi.GetPartsEndpoint = _configuration["Valrito:URISettings:GetPartsEndpoint"];
            MonitorErpApi.GetPurchaseOrdersEndpoint = _configuration["Valrito:URISettings:GetPurchaseOrdersEndpoint"];
            MonitorErpApi.ReportArrivalEndpoint = _configuration["Valrito:URISettings:ReportArrivalEndpoint"];
            MonitorErpApi.ReportDeliveriesEndpoint = _configuration["Valrito:URISettings:ReportDeliveriesEndpoint"];
            MonitorErpApi.CreateCustomerOrdersEndpoint = _configuration["Valrito:URISettings:CreateCustomerOrdersEndpoint"];
            MonitorErpApi.GetCustomerOrdersEndpoint = _configuration["Valrito:URISettings:GetCustomerOrdersEndpoint"];
            MonitorErpApi.CreateAccountsPayablesEndpoint = _configuration["Valrito:URISettings:CreateAccountsPayablesEndpoint"];
            MonitorErpApi.AddDeliveryRowsEndpoint = _configuration["Valrito:URISettings:AddDeliveryRowsEndpoint"];
            MonitorErpApi.GetPurchaseOrderDeliveryRowsEndpoint = _configuration["Valrito:URISettings:GetPurchaseOrderDeliveryRowsEndpoint"];
            MonitorErpApi.CreatePurchaseOrdersEndpoint = _configuration["Valrito:URISettings:CreatePurchaseOrdersEndpoint"];
            MonitorErpApi.AddPurchaseOrdersRowEndpoint = _configuration["Valrito:URISettings:AddPurchaseOrdersRowEndpoint"];
            MonitorErpApi.UpdatePurchaseOrdersRowEndpoint = _configuration["Valrito:URISettings:UpdatePurchaseOrdersRowEndpoint"];
            MonitorErpApi.RemovePurchaseOrdersRowEndpoint = _configuration["Valrito:URISettings:RemovePurchaseOrdersRowEndpoint"];
            MonitorErpApi.GetPartLocationsEndpoint = _configuration["Valrito:URISettings:GetPartLocationsEndpoint"];
            MonitorErpApi.CreateCustomerOrderInvoicesEndpoint = _configuration["Valrito:URISettings:CreateCustomerOrderInvoicesEndpoint"];
            #endregion --Valrito--

            #region --Dorvanix--
            // Only endpoint paths are set here. Scheme, host, port and key come from the SAPApi
            // typed and named client registrations in ConfigureServices.
            SAPApi.GetItemMasterEndpoint = _configuration["Dorvanix:SAP:URISettings:GetItemMasterEndpoint"];
            SAPApi.GetMCEndpoint = _configuration["Dorvanix:SAP:URISettings:GetMCEndpoint"];
            SAPApi.GetAHEndpoint = _configuration["Dorvanix:SAP:URISettings:GetAHEndpoint"];


            // Endpoint keys are read from the WMS15 section and stored on ExternalApiCaller.
            ExternalApiCaller.PostASNScanningEndpoint = _configuration["Dorvanix:WMS15:URISettings:PostASNScanningEndpoint"];
            ExternalApiCaller.PostScanningAmendmentEndpoint = _configuration["Dorvanix:WMS15:URISettings:PostScanningAmendmentEndpoint"];
            ExternalApiCaller.PostOutboundScanningEndpoint = _configuration["Dorvanix:WMS15:URISettings:PostOutboundScanningEndpoint"];
            ExternalApiCaller.PostScanningCancellationEndpoint = _configuration["Dorvanix:WMS15:URISettings:PostScanningCancellationEndpoint"];
            ExternalApiCaller.PostInventoryContainerTransferEndpoint = _configuration["Dorvanix:WMS15:URISettings:PostInventoryContainerTransferEndpoint"];
            ExternalApiCaller.GetContainerLocationEndpoint = _configuration["Dorvanix:WMS15:URISettings:GetContainerLocationEndpoint"];

            // Endpoints read from the Dorvanix SAP section, also stored on ExternalApiCaller.
            ExternalApiCaller.PostOutletGRNEndpoint = _configuration["Dorvanix:SAP:URISettings:PostOutletGRNEndpoint"];
            ExternalApiCaller.PostOutletRDOGIRPOEndpoint = _configuration["Dorvanix:SAP:URISettings:PostOutletRDOGIRPOEndpoint"];
            ExternalApiCaller.PostPGRPGIEndpoint = _configuration["Dorvanix:SAP:URISettings:PostPGRPGIEndpoint"];
            ExternalApiCaller.PostZoneMovementEndpoint = _configuration["Dorvanix:SAP:URISettings:PostZoneMovementEndpoint"];
            ExternalApiCaller.GetSiteListEndpoint = _configuration["Dorvanix:SAP:URISettings:GetSiteListEndpoint"];
            ExternalApiCaller.GetSiteDetailEndpoint = _configuration["Dorvanix:SAP:URISettings:GetSiteDetailEndpoint"];
            #endregion --Dorvanix--

            #region --Leather--
            // Reads the UpdateProcess key from the same section that configures the POCApi client.
            POCApi.LeatherwareEndPoint = _configuration["POC:Leatherware:URISettings:UpdateProcess"];
            #endregion --Leather--

            #region --APS--
            // The two delivery-order endpoints for the LMS client, whose base address and key are
            // set in ConfigureServices.
            ApsLmsCaller.DOCreationEndpoint = _configuration["APS:LMS:URISettings:DOCreationEndpoint"];
            ApsLmsCaller.DOIssuanceEndpoint = _configuration["APS:LMS:URISettings:DOIssuanceEndpoint"];
            #endregion --APS--

            // Parsed strictly, so a missing Mode:IsCloud value stops startup with an exception.
            ServerMode.IsCloud = bool.Parse(_configuration["Mode:IsCloud"]);

            // The URL is assigned before InitializePushNotification runs, so initialisation
            // already sees it.
            Cyrivel.Core.Helpers.NotificationHelper.PushNotificationUrl = _configuration["FirebaseMessaging:URISettings:SendUrl"];
            Cyrivel.Core.Helpers.NotificationHelper.InitializePushNotification();
            Cyrivel.Api.Controllers.V1.DSR.OrderController.GeocodeUrl = _configuration["GoogleGeocoding:URISettings:GeocodeUrl"];
            Cyrivel.Api.Controllers.V1.DSR.OrderController.Google_API_Key = _configuration["GoogleGeocoding:AuthSettings:ApiKey"];

            // Binds the ApiKeyAuthentication section to a list on the attribute. If the section is
            // absent, Get returns null rather than an empty list.
            ApiKeyAuthorizeAttribute.ApiKeyAuthenticationList = _configuration.GetSection("ApiKeyAuthentication").Get<List<Middleware.ApiKeyAuthentication>>();

            // Sets the EF6 configuration for MySQL. EF6 accepts this call only before its
            // configuration is first used in the process, and throws after that point.
            System.Data.Entity.DbConfiguration.SetConfiguration(new MySql.Data.EntityFramework.MySqlEFConfiguration());

            #region --SyncHub & NotificationHub--
            // A second UseEndpoints block maps the two SignalR hubs at /MobileSyncHub and
            // /NotificationHub.
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapHub<MobileSyncHub>("/MobileSyncHub");
                endpoints.MapHub<NotificationHub>("/NotificationHub");
            });
            // The hub context's Clients is stored statically, so code outside the hub classes can
            // send to connected NotificationHub clients.
            Cyrivel.Core.Helpers.SignalRHelper.NotificationClients = app.ApplicationServices.GetRequiredService<Microsoft.AspNetCore.SignalR.IHubContext<NotificationHub>>().Clients;
            #endregion --SyncHub & NotificationHub--
        }

        #region --CustomAuthorizeFilter--
        /// <summary>
        /// Authorises log viewer requests by comparing a token from the request with a fixed
        /// string, rather than validating a JWT.
        /// </summary>
        public class CustomAuthorizeFilter : Serilog.Ui.Web.Authorization.IUiAuthorizationFilter
        {
            public bool Authorize(HttpContext httpContext)
            {
                // Takes the last space-separated piece of the first Authorization value, so
                // "Bearer xyz" gives "xyz", and a value without a space is used whole. With no
                // header, FirstOrDefault returns null and the null-conditional chain leaves
                // accessToken null.
                var accessToken = httpContext.Request.Headers["Authorization"].FirstOrDefault()?.Split(" ")?.Last();
                // Only an exact, case-sensitive match grants access. Anything else, including null
                // from a missing header, returns false.
                if (accessToken == "<serilog-ui-access-token>")
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        #endregion --CustomAuthorizeFilter--

        #region --ServerMode--
        /// <summary>
        /// Holds the Mode:IsCloud flag assigned in Configure. It stays false until that assignment
        /// runs.
        /// </summary>
        public class ServerMode
        {
            public static bool IsCloud { get; set; }
        }
        #endregion --ServerMode--
    }
}
