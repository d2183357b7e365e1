/*
 * Holds four settings with built-in defaults; each nullable constructor argument overrides one
 * default, and null keeps it. Integer arguments become TimeSpans in fixed units, and all values
 * are read-only once constructed.
 */
using System;

namespace TelriNia.Xrm.PowerPack.PowerScore.Plugins
{
    public class Configuration
    {
        private int processTop = 500;
        private TimeSpan period = new TimeSpan(180, 0, 0, 0);
        private TimeSpan freshness = new TimeSpan(7, 0, 0, 0);
        private TimeSpan checkFreshness = new TimeSpan(0, 30, 0);

        /// <summary>
        /// No range checks: for example, period 90 gives 90 days, and a negative value gives a
        /// negative span.
        /// </summary>
        public Configuration(int? processTop, int? period, int? freshness, int? checkFreshness)
        {
            if(processTop != null)
                this.processTop = processTop.Value;

            if(period != null)
                this.period = new TimeSpan(period.Value, 0, 0, 0);

            if(freshness != null)
                this.freshness = new TimeSpan(freshness.Value, 0, 0, 0);

            if(checkFreshness != null)
                this.checkFreshness = new TimeSpan(0, checkFreshness.Value, 0);
        }

        public int ProcessTop { get { return processTop; } }
        public TimeSpan Period { get { return period; } }
        public TimeSpan Freshness { get { return freshness; } }
        public TimeSpan CheckFreshness { get { return checkFreshness; } }
    }
}
