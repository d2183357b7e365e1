using Microsoft.Xrm.Sdk;
using System.Collections.Generic;

namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Models
{
    public class Logs
    {
        private ITracingService cservice = null;
        private Logs instance = null;
        private string cname = null;
        private Dictionary<string,string> tempLogs = new Dictionary<string, string>();
        private int tempCounter = 0;

        public Logs()
        {}

        /// <summary>
        /// Hands back this object, so messages written through it use the tracer set here and are
        /// counted and kept with this object's own entries.
        /// </summary>
        public Logs Instance
        {
            get {
                if (instance == null)
                {
                    instance = this;
                }
                return instance;
            }
        }

        public void setTracer(ITracingService tracingService)
        {
            cservice = tracingService;
        }

        public void setName(string name)
        {
            cname = name;
        }

        public void Info(string message)
        {
            tempCounter++;
            // Calling this before setTracer throws, because cservice starts out null.
            cservice.Trace(message);
            // Each entry is a dictionary key "[counter] [name] message", the form the log writers
            // split on ']', and the counter keeps keys unique; the value holds only the level.
            tempLogs.Add("[" + tempCounter.ToString() + "] [" + cname + "] " + message, "INFO");
        }
        public void Forced(string message)
        {
            tempCounter++;
            cservice.Trace(message);
            tempLogs.Add("[" + tempCounter.ToString() + "] [" + cname + "] " + message, "FORCED");
        }
        /// <summary>
        /// Sends the message only to the tracer and records nothing in the collected entries.
        /// </summary>
        public void Trace(string message)
        {
            cservice.Trace(message);
        }

        /// <summary>
        /// Hands back the live dictionary itself, so later Info or Forced calls show up in what the
        /// caller already holds.
        /// </summary>
        public Dictionary<string, string> getLogs()
        {
            return tempLogs;
        }
    }
}
