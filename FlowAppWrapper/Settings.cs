using System;

namespace FlowAppWrapper
{
    public static class Settings
    {
        /// <summary>
        /// Static and not readonly, so a change made here is seen by every reader.
        /// </summary>
        public static TimeSpan TrackerManagerUpdateInterval = TimeSpan.FromSeconds(10);
    }
}
