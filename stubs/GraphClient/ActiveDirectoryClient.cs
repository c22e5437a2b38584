// Stands in for the Azure AD Graph client library (Microsoft.Azure.ActiveDirectory.GraphClient), which NuGet does not serve.
// It holds only what O365LicMgmt calls, and speaks the directory's REST API over HttpClient.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace Microsoft.Azure.ActiveDirectory.GraphClient
{
    /// <summary>
    /// Reads and changes one tenant's directory, handing the token from the getter to every call.
    /// </summary>
    public class ActiveDirectoryClient
    {
        private static readonly HttpClient http = new HttpClient();
        private readonly Uri serviceRoot;
        private readonly Func<Task<string>> accessTokenGetter;

        /// <summary>
        /// Creates a client on the tenant's address, e.g. https://graph.windows.net/contoso.onmicrosoft.com.
        /// </summary>
        public ActiveDirectoryClient(Uri serviceRoot, Func<Task<string>> accessTokenGetter)
        {
            this.serviceRoot = serviceRoot;
            this.accessTokenGetter = accessTokenGetter;
        }

        /// <summary>
        /// The tenant's users.
        /// </summary>
        public QueryableSet<IUser> Users
        {
            get { return new QueryableSet<IUser>(async () => (await GetAsync<User>("users")).Select(u => { u.Client = this; return u; })); }
        }

        /// <summary>
        /// The SKUs that the tenant subscribes to.
        /// </summary>
        public QueryableSet<ISubscribedSku> SubscribedSkus
        {
            get { return new QueryableSet<ISubscribedSku>(async () => await GetAsync<SubscribedSku>("subscribedSkus")); }
        }

        private async Task<List<T>> GetAsync<T>(string path)
        {
            string answer = await SendAsync(HttpMethod.Get, path, null);
            return JsonSerializer.Deserialize<Feed<T>>(answer, JsonSerializerOptions.Web).Value;
        }

        /// <summary>
        /// Sends one call and returns the answer; an error answer throws with the service's message.
        /// </summary>
        internal async Task<string> SendAsync(HttpMethod method, string path, object body)
        {
            var request = new HttpRequestMessage(method, serviceRoot + "/" + path + "?api-version=1.6");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await accessTokenGetter());
            if (body != null)
            {
                request.Content = JsonContent.Create(body, options: JsonSerializerOptions.Web);
            }

            HttpResponseMessage response = await http.SendAsync(request);
            string answer = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                string message = JsonDocument.Parse(answer).RootElement.GetProperty("odata.error").GetProperty("message").GetProperty("value").GetString();
                throw new HttpRequestException(message, null, response.StatusCode);
            }

            return answer;
        }

        private class Feed<T>
        {
            public List<T> Value { get; set; }
        }
    }

    /// <summary>
    /// Directory objects that are read when executed, keeping those that match the filter.
    /// </summary>
    public class QueryableSet<T>
    {
        private readonly Func<Task<IEnumerable<T>>> read;
        private readonly Func<T, bool> predicate;

        internal QueryableSet(Func<Task<IEnumerable<T>>> read, Func<T, bool> predicate = null)
        {
            this.read = read;
            this.predicate = predicate ?? (item => true);
        }

        /// <summary>
        /// Keeps only the objects that also match the predicate.
        /// </summary>
        public QueryableSet<T> Where(Func<T, bool> predicate)
        {
            // The filter runs here, after every object has been read. The library instead sends it
            // to the directory as an OData query.
            return new QueryableSet<T>(read, item => this.predicate(item) && predicate(item));
        }

        /// <summary>
        /// Reads the objects from the directory.
        /// </summary>
        public async Task<IPagedCollection<T>> ExecuteAsync()
        {
            // Everything read lands on one page, with no way to ask for a next page, unlike the
            // library's paged collections.
            return new PagedCollection((await read()).Where(predicate).ToList());
        }

        private class PagedCollection : IPagedCollection<T>
        {
            public PagedCollection(IReadOnlyList<T> currentPage)
            {
                CurrentPage = currentPage;
            }

            public IReadOnlyList<T> CurrentPage { get; }
        }
    }

    /// <summary>
    /// A page of the objects that a query returned.
    /// </summary>
    public interface IPagedCollection<T>
    {
        IReadOnlyList<T> CurrentPage { get; }
    }
}
