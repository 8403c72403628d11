namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class AuthenticationConstants
{
    public const string ClientId = "00000000-0000-0000-0000-000000000000";
    
    // Graph requires a set of permissions so that the token can query the data from Microsoft Graph.
    public static string[] GraphScopes = ["Calendars.Read", "Organization.Read.All", "MailboxSettings.Read", "Mail.Send"];
    
    public const string ReplyUri = "http://localhost";
}
