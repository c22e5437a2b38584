using Microsoft.Azure.ActiveDirectory.GraphClient;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace GraphHelper
{
    /// <summary>
    /// Signs in to Azure AD as the application registered in Constants.
    /// </summary>
    public static class AuthenticationHelper
    {
        /// <summary>
        /// One client is shared by every sign-in, so repeated sign-ins reuse connections instead of
        /// opening new sockets.
        /// </summary>
        private static readonly HttpClient http = new HttpClient();

        /// <summary>
        /// Gets an app-only token for the directory and creates a client that hands it to every call.
        /// </summary>
        /// <returns>An Active Directory client on the tenant.</returns>
        public static ActiveDirectoryClient GetActiveDirectoryClientAsApplication()
        {
            string token = GetTokenForApplication();
            Uri serviceRoot = new Uri(Constants.ResourceUrl + "/" + Constants.TenantName);
            // The token is fetched once, here, so the getter hands the same token to every call. A
            // client kept past the token's lifetime keeps sending the expired token.
            return new ActiveDirectoryClient(serviceRoot, () => Task.FromResult(token));
        }

        /// <summary>
        /// Asks the sign-in service for a token with the client credentials (OAuth2).
        /// </summary>
        private static string GetTokenForApplication()
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "grant_type", "client_credentials" },
                { "client_id", Constants.ClientId },
                { "client_secret", Constants.ClientSecret },
                { "resource", Constants.ResourceUrl }
            });

            HttpResponseMessage response;
            try
            {
                // .Result blocks and wraps a connection failure in an AggregateException, which is
                // unwrapped so the real cause is kept.
                response = http.PostAsync(Constants.AuthorityUrl + "/" + Constants.TenantName + "/oauth2/token", form).Result;
            }
            catch (AggregateException e)
            {
                throw new AuthenticationException("The sign-in service could not be reached", e.InnerException);
            }

            // The body is parsed before the status check because a refusal carries its reason in
            // error_description. A body that is not JSON throws here.
            JsonElement answer = JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement;
            if (!response.IsSuccessStatusCode)
            {
                throw new AuthenticationException(answer.GetProperty("error_description").GetString());
            }

            return answer.GetProperty("access_token").GetString();
        }
    }
}
