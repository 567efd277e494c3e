// Stand-in for the Adjust SDK (com.adjust.sdk): records the start and each event tracked after it; an
// event tracked before the start is dropped with a log line, as the SDK does.
using System.Collections.Generic;
using UnityEngine;

namespace com.adjust.sdk
{
    public class AdjustConfig
    {
        public readonly string appToken;
        public readonly AdjustEnvironment environment;
        public AdjustConfig(string appToken, AdjustEnvironment environment)
        {
            this.appToken = appToken;
            this.environment = environment;
        }
    }

    public class AdjustEvent
    {
        public readonly string eventToken;
        public double? revenue;
        public string currency;
        public AdjustEvent(string eventToken) { this.eventToken = eventToken; }
        public void setRevenue(double amount, string currency)
        {
            revenue = amount;
            this.currency = currency;
        }
    }

    public class Adjust
    {
        /// <summary>Stand-in only: the start's settings (null before it), and the events tracked.</summary>
        public static AdjustConfig StartedConfig;
        public static readonly List<AdjustEvent> TrackedEvents = new List<AdjustEvent>();

        public static void start(AdjustConfig config)
        {
            Debug.Log("[Adjust] start " + config.appToken + " " + config.environment);
            StartedConfig = config;
        }

        public static void trackEvent(AdjustEvent adjustEvent)
        {
            if (StartedConfig == null)
            {
                Debug.Log("[Adjust] not started: event dropped " + adjustEvent.eventToken);
                return;
            }
            Debug.Log("[Adjust] trackEvent " + adjustEvent.eventToken + (adjustEvent.revenue.HasValue ? " " + adjustEvent.revenue + " " + adjustEvent.currency : string.Empty));
            TrackedEvents.Add(adjustEvent);
        }
    }
}
