// Stand-in for the Serilog.Ui.Web package, written for this project: only what the project's code calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Serilog.Ui.Web
{
    public static class SerilogUiServiceCollectionExtensions
    {
        /// <summary>Registers the log viewer's reader, as the callback's provider sets it.</summary>
        public static IServiceCollection AddSerilogUi(this IServiceCollection services, Action<SerilogUiOptionsBuilder> optionsBuilder)
        {
            var builder = new SerilogUiOptionsBuilder();
            optionsBuilder?.Invoke(builder);
            if (builder.SourceFactory == null) throw new InvalidOperationException("AddSerilogUi: no log provider was given.");
            services.AddSingleton<ILogSource>(sp => builder.SourceFactory(sp));
            return services;
        }
    }

    public static class SerilogUiApplicationBuilderExtensions
    {
        /// <summary>
        /// Mounts the viewer at /{RoutePrefix}: an HTML table of the newest rows (query: page, count, level),
        /// and the same rows as JSON at /{RoutePrefix}/api/logs. A request any filter refuses gets 401.
        /// </summary>
        public static IApplicationBuilder UseSerilogUi(this IApplicationBuilder app, Action<UiOptions> options = null)
        {
            var ui = new UiOptions();
            options?.Invoke(ui);
            var prefix = new PathString("/" + (ui.RoutePrefix ?? "").Trim('/'));

            return app.Use(async (context, next) =>
            {
                if (!context.Request.Path.StartsWithSegments(prefix, StringComparison.OrdinalIgnoreCase, out var rest))
                {
                    await next();
                    return;
                }
                var filters = ui.Authorization?.Filters ?? Enumerable.Empty<Authorization.IUiAuthorizationFilter>();
                if (filters.Any(f => !f.Authorize(context)))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                var isJson = rest.StartsWithSegments("/api/logs", StringComparison.OrdinalIgnoreCase);
                if (!isJson && rest.HasValue && rest.Value != "/" && !rest.StartsWithSegments("/index.html", StringComparison.OrdinalIgnoreCase))
                {
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    return;
                }

                var page = Number(context.Request.Query["page"], 1, 1, int.MaxValue);
                var count = Number(context.Request.Query["count"], 50, 1, 1000);
                string level = context.Request.Query["level"];
                if (string.IsNullOrWhiteSpace(level)) level = null;

                var source = context.RequestServices.GetRequiredService<ILogSource>();
                var logs = await source.FetchAsync(page, count, level, context.RequestAborted);

                if (isJson)
                {
                    var rows = logs.Rows.Select(r => logs.Columns.Select((c, i) => new KeyValuePair<string, object>(c, r[i])).ToDictionary(k => k.Key, k => k.Value)).ToList();
                    context.Response.ContentType = "application/json; charset=utf-8";
                    await context.Response.WriteAsync(JsonSerializer.Serialize(new { page, count, total = logs.Total, logs = rows }));
                    return;
                }
                // Rows are rendered here into a server-side HTML table with newer and older links.
                // Serilog.Ui.Web instead serves a script-driven single-page app that loads the
                // rows from its JSON API.
                context.Response.ContentType = "text/html; charset=utf-8";
                await context.Response.WriteAsync(Html(prefix.Value, logs, page, count, level));
            });
        }

        private static int Number(string text, int fallback, int min, int max)
        {
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) return fallback;
            return Math.Min(max, Math.Max(min, n));
        }

        private static string Html(string path, LogPage logs, int page, int count, string level)
        {
            var h = new StringBuilder();
            h.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Log</title><style>")
             .Append("body{font-family:sans-serif;font-size:13px}table{border-collapse:collapse}td,th{border:1px solid #ccc;padding:3px 6px;vertical-align:top;text-align:left}td{white-space:pre-wrap;max-width:60em;overflow-wrap:anywhere}")
             .Append("</style></head><body>");
            h.Append("<h1>Log</h1><p>").Append(logs.Total).Append(" rows; page ").Append(page).Append(", ").Append(count).Append(" per page");
            if (level != null) h.Append(", level ").Append(WebUtility.HtmlEncode(level));
            h.Append("</p><table><tr>");
            foreach (var c in logs.Columns) h.Append("<th>").Append(WebUtility.HtmlEncode(c)).Append("</th>");
            h.Append("</tr>");
            foreach (var row in logs.Rows)
            {
                h.Append("<tr>");
                foreach (var v in row)
                {
                    var text = v is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture);
                    h.Append("<td>").Append(WebUtility.HtmlEncode(text ?? "")).Append("</td>");
                }
                h.Append("</tr>");
            }
            h.Append("</table><p>");
            var levelArg = level == null ? "" : "&level=" + WebUtility.UrlEncode(level);
            if (page > 1) h.Append("<a href=\"").Append(path).Append("?page=").Append(page - 1).Append("&count=").Append(count).Append(levelArg).Append("\">newer</a> ");
            if ((long)page * count < logs.Total) h.Append("<a href=\"").Append(path).Append("?page=").Append(page + 1).Append("&count=").Append(count).Append(levelArg).Append("\">older</a>");
            h.Append("</p></body></html>");
            return h.ToString();
        }
    }
}
