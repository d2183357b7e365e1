namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Models;

using System.Collections.Generic;
using Microsoft.Xrm.Sdk;

/// <summary>
/// Per-run log that forwards each message to the platform tracing service and keeps numbered copies
/// for later review. Instances share no state, so each new Logs starts its count at one with an
/// empty collection.
/// </summary>
public class Logs
{
    private ITracingService tracingService;
    private Logs instance;
    private string name;
    private Dictionary<string, string> logs = new Dictionary<string, string>();
    private int counter = 0;

    public Logs()
    {
    }

    /// <summary>
    /// Returns this object, so messages written through it use the tracer set here and are
    /// numbered and stored with this instance's own.
    /// </summary>
    public Logs Instance
    {
        get
        {
            if (this.instance == null)
            {
                this.instance = this;
            }

            return this.instance;
        }
    }

    public void setTracer(ITracingService tracingService)
    {
        this.tracingService = tracingService;
    }

    public void setName(string name)
    {
        this.name = name;
    }

    /// <summary>
    /// setTracer must be called first, since this dereferences the tracing service and a null one
    /// throws before anything is stored. The counter is bumped before the key is built, so the
    /// first entry reads "[1] [name] message", the form the log writers split on ']'.
    /// </summary>
    public void Info(string message)
    {
        this.counter = this.counter + 1;
        this.tracingService.Trace(message);
        // The entry text is the dictionary key and the level is the value. Add throws on a
        // duplicate key, which the counter prefix prevents within one instance.
        this.logs.Add("[" + this.counter.ToString() + "] [" + this.name + "] " + message, "Info");
    }

    /// <summary>
    /// Same numbering and storage as Info, but tags the entry as "Forced", the level the log
    /// writers always store.
    /// </summary>
    public void Forced(string message)
    {
        this.counter = this.counter + 1;
        this.tracingService.Trace(message);
        this.logs.Add("[" + this.counter.ToString() + "] [" + this.name + "] " + message, "Forced");
    }

    /// <summary>
    /// Writes to the tracing service only; nothing is numbered or kept.
    /// </summary>
    public void Trace(string message)
    {
        this.tracingService.Trace(message);
    }

    /// <summary>
    /// Returns the live dictionary, so later calls to Info or Forced show up in what the caller
    /// holds.
    /// </summary>
    public Dictionary<string, string> getLogs()
    {
        return this.logs;
    }
}
