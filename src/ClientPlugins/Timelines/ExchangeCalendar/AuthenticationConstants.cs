namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Contains authentication constants.
    /// </summary>
    public static class AuthenticationConstants
    {
        /// <summary>
        /// Application client ID.
        /// </summary>
        public const string ClientId = "00000000-0000-0000-0000-000000000000";

        /// <summary>
        /// Redirect URI used for delegated authentication.
        /// </summary>
        public const string ReplyUri = "http://localhost";
            
        /// <summary>
        /// Microsoft Graph permission scopes.
        /// </summary>
        public static string[] GraphScopes = new string[] 
        {
            "User.Read",
            "Calendars.ReadWrite",
            "Team.ReadBasic.All",
            "Channel.ReadBasic.All"
        };          
    }
}
