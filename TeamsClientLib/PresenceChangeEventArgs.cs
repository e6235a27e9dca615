using System;

namespace TeamsClientLib
{
    /// <summary>
    /// Custom EventArgs to be returned when checking the presence status
    /// </summary>
    public class PresenceChangeEventArgs : EventArgs
    {
        private PresenceStatus _presenceStatus = new PresenceStatus();

        /// <summary>
        /// Custom Constructor.
        /// </summary>
        /// <param name="presenceStatus">The presence state.</param>
        public PresenceChangeEventArgs(PresenceStatus presenceStatus)
        {
            // Copies the status into a private instance so listeners get a snapshot that later
            // updates to the shared status object do not change.
            _presenceStatus.nPresenceAvailability = presenceStatus.nPresenceAvailability;
            _presenceStatus.presenceActivity = presenceStatus.presenceActivity;
            _presenceStatus.presenceAvailability = presenceStatus.presenceAvailability;
        }

        /// <summary>
        /// Gets the current presence status.
        /// </summary>
        public PresenceStatus presenceStatus
        {
            get
            {
                return _presenceStatus;
            }
        }
    }
}
