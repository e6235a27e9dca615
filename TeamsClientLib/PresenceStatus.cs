namespace TeamsClientLib
{
    /// <summary>
    /// The current presence status, the availability and the activity
    /// </summary>
    public class PresenceStatus
    {
        /// <summary>
        /// The numeric presence availability of the contact.
        /// </summary>
        public int nPresenceAvailability;

        /// <summary>
        /// The presence availability of the contact.
        /// </summary>
        public string presenceAvailability;

        /// <summary>
        /// The status note of the contact.
        /// </summary>
        public string presenceActivity;
    }
}
