/*
 * Holds and checks the endpoint, company id and credentials used by the inventory store, either
 * given directly or read from a JSON settings file. Load builds an HTTPS base URI from host, port
 * and instance, then passes it through the constructor, which enforces the same rules for both
 * paths. RequiredString is also used by the store to read response fields.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Authority
{
    public sealed class BusinessCentralOptions
    {
        public BusinessCentralOptions(Uri apiBase, Guid companyId, string username, string password)
        {
            // Accepts only an absolute HTTPS URI without embedded user info or query, a non-empty
            // company id, and non-blank credentials.
            if (!apiBase.IsAbsoluteUri || apiBase.Scheme != Uri.UriSchemeHttps ||
                !string.IsNullOrEmpty(apiBase.UserInfo) || !string.IsNullOrEmpty(apiBase.Query) ||
                companyId == Guid.Empty || string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                throw new ArgumentException("A complete HTTPS Business Central configuration is required.");
            }

            ApiBase = apiBase;
            CompanyId = companyId;
            Username = username;
            Password = password;
        }

        public Uri ApiBase { get; }
        public Guid CompanyId { get; }
        /// <summary>
        /// The credentials are internal, so they can be read only inside this assembly.
        /// </summary>
        internal string Username { get; }
        internal string Password { get; }

        public static BusinessCentralOptions Load(string path)
        {
            JObject json = JObject.Parse(File.ReadAllText(path));
            string host = RequiredString(json, "BcServerFqdn");
            string instance = RequiredString(json, "BcServerInstance");
            // A port outside 1–65535 or a non-number fails, and the host and instance may not
            // carry "/", "@" or "?", which keeps them inside the host part and a single path
            // segment.
            if (!int.TryParse(RequiredString(json, "BcServerODataPort"), out int port) ||
                port < 1 || port > 65535 || host.Contains("/") || host.Contains("@") ||
                instance.Contains("/") || instance.Contains("?"))
            {
                throw new ArgumentException("Invalid Business Central endpoint.");
            }

            // With port 7048 and instance "bc", this gives an HTTPS base URI with path "/bc/api/".
            var builder = new UriBuilder(Uri.UriSchemeHttps, host, port, instance + "/api/");
            return new BusinessCentralOptions(
                builder.Uri,
                Guid.Parse(RequiredString(json, "CompanyId")),
                RequiredString(json, "Username"),
                RequiredString(json, "Password"));
        }

        internal static string RequiredString(JObject json, string key)
        {
            string value = json.Value<string>(key);
            // Whitespace-only values are treated the same as missing keys.
            if (value == null || string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidDataException("Missing required field: " + key);
            }
            return value;
        }
    }
}
