using System;
using System.Collections.Generic;

namespace Item.Ralvitia.ObjectService
{
    /// <summary>
    /// Asks the heartbeat to read a ComObject every IntervalInMS; with SendHistory the last 20
    /// values are raised in DataHistoryChanged.
    /// </summary>
    public class SubscriptionRequest
    {
        public ComObjectType ComObject { get; set; }
        public int IntervalInMS { get; set; }
        public bool SendHistory { get; set; }

        internal DateTime LastUpdated { get; set; }
        internal ComObject ComObjectPtr { get; set; }
        internal Queue<SubscriptionDataPoint> History { get; } = new Queue<SubscriptionDataPoint>();
    }

    public class SubscriptionDataPoint
    {
        public ComObjectType ComObject { get; set; }
        public DateTime Time { get; set; }
        public double Value { get; set; }
    }
}
