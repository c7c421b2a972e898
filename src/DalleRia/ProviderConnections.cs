using System.Globalization;
using System.Text.Json;

namespace DalleRia;

/// <summary>
/// Asks an IPTV provider's player API whether an account has a free connection before a recording
/// starts. A broken or unreachable API never holds a recording back.
/// </summary>
public static class ProviderConnections
{
    /// <summary>One provider account: scheme, host, port, username and password.</summary>
    public sealed record Account(string Scheme, string Host, int Port, string Username, string Password)
    {
        public string Key => $"{Scheme}://{Host}:{Port}/{Username}/{Password}";
    }

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// The account a stream link names, from "/live/{username}/{password}/{streamId}.{ext}" or
    /// "/{username}/{password}/{streamId}"; null for any other link.
    /// </summary>
    public static Account? AccountFor(Uri url)
    {
        if (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps) return null;
        var parts = url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.UnescapeDataString).ToArray();
        if (parts.Length == 4 && parts[0] == "live") parts = parts[1..];
        if (parts.Length != 3) return null;
        return new Account(url.Scheme, url.Host.ToLowerInvariant(), url.Port, parts[0], parts[1]);
    }

    /// <summary>
    /// Non-null when every connection of the account is in use, counting recentCount starts the API
    /// may not show yet; null when a connection is free or the API can't tell.
    /// </summary>
    public static async Task<(int active, int max)?> CheckFullAsync(Account account, string userAgent, int recentCount)
    {
        try
        {
            var url = new UriBuilder(account.Scheme, account.Host, account.Port, "player_api.php")
            {
                Query = "username=" + Uri.EscapeDataString(account.Username)
                        + "&password=" + Uri.EscapeDataString(account.Password)
            }.Uri;
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
            using var response = await Http.SendAsync(request);
            if (!response.IsSuccessStatusCode) return null;
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var info = document.RootElement.GetProperty("user_info");
            int active = Number(info.GetProperty("active_cons"));
            int max = Number(info.GetProperty("max_connections"));
            return max > 0 && active + recentCount >= max ? (active, max) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Providers send these counts as numbers or as numeric strings.</summary>
    private static int Number(JsonElement value) => value.ValueKind == JsonValueKind.String
        ? int.Parse(value.GetString()!, NumberStyles.Integer, CultureInfo.InvariantCulture)
        : value.GetInt32();
}
