namespace Shared.Client.Resources
{
    public static class Resources
    {
        public const string ApplicationName = "Evsatix SDP";
    }

    /// <summary>
    /// Texts shown to the user.
    /// </summary>
    public static class DisplayMessages
    {
        /// <summary>
        /// These are constants, so their values are compiled into every assembly that uses them; a
        /// change needs those assemblies rebuilt.
        /// </summary>
        public const string ClientUpdateStartError = "The client update could not be started.";
        public const string ClientUpdateVerificationError = "The downloaded client update is not signed by a trusted publisher and was deleted.";
        public const string LoginFailed = "Sign-in failed: the username or password is not correct.";
    }
}
