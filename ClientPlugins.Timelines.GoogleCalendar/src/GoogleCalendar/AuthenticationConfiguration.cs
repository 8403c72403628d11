using System.IO;
using ClientPlugins.Timelines.GoogleCalendar.Properties;
using Google.Apis.Auth.OAuth2;

namespace ManicTime.GoogleCalendar;

/// <summary>
/// The Google sign-in's OAuth client, read from a client-secrets JSON file: the one that
/// GOOGLE_CLIENT_SECRETS (an environment variable) names, else client_secrets.json beside the
/// plug-in. A missing or broken file ends in Resources.InvalidClientSecretsJson.
/// </summary>
public static class AuthenticationConfiguration
{
    public const string ApplicationName = "Google calendar timeline";

    public static string ClientId => Read().ClientId;

    public static string SecretKey => Read().ClientSecret;

    private static ClientSecrets Read()
    {
        var path = Environment.GetEnvironmentVariable("GOOGLE_CLIENT_SECRETS") ??
                   Path.Combine(Path.GetDirectoryName(typeof(AuthenticationConfiguration).Assembly.Location)!, "client_secrets.json");
        try
        {
            return GoogleClientSecrets.FromFile(path).Secrets;
        }
        catch (Exception ex)
        {
            throw new Exception(Resources.InvalidClientSecretsJson, ex);
        }
    }
}
