// Stand-in for Google's sign-in library (Google.Apis.Auth), written for this project. Google's OAuth2 token
// service is an outside sign-in service that can't be reached here, so this plain stand-in reads the
// service-account JSON and hands out a locally made access token instead of asking Google for one.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Google.Apis.Auth.OAuth2
{
    public class GoogleCredential
    {
        private GoogleCredential(ServiceAccountCredential credential)
        {
            UnderlyingCredential = credential;
        }

        public ServiceAccountCredential UnderlyingCredential { get; }

        public static GoogleCredential FromStream(Stream stream)
        {
            using (var reader = new StreamReader(stream))
            {
                JObject json = JObject.Parse(reader.ReadToEnd());
                return new GoogleCredential(new ServiceAccountCredential((string)json["client_email"], (string)json["project_id"], new string[0]));
            }
        }

        public GoogleCredential CreateScoped(params string[] scopes)
        {
            return new GoogleCredential(new ServiceAccountCredential(UnderlyingCredential.Id, UnderlyingCredential.ProjectId, scopes));
        }
    }

    public class ServiceAccountCredential
    {
        public ServiceAccountCredential(string id, string projectId, string[] scopes)
        {
            Id = id;
            ProjectId = projectId;
            Scopes = scopes;
        }

        public string Id { get; }
        public string ProjectId { get; }
        public string[] Scopes { get; }

        public Task<string> GetAccessTokenForRequestAsync(string authUri = null, CancellationToken cancellationToken = default)
        {
            return Task.FromResult("local." + Guid.NewGuid().ToString("N"));
        }
    }
}
