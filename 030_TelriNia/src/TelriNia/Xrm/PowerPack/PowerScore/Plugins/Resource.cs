namespace TelriNia.Xrm.PowerPack.PowerScore.Plugins
{
    /// <summary>
    /// The texts and names RegisterStep, RemoveSolution and their handlers use. Constants, as RemoveSolution's switch
    /// needs: the solution names it knows and the plug-in names whose steps it counts for each.
    /// </summary>
    internal static class Resource
    {
        internal const string Target = "Target";
        internal const string ExceptionTrace = "PowerScore RegisterStep: {0}";
        internal const string PluginExecutionException = "An error occurred in the PowerScore RegisterStep plug-in.";
        internal const string ServiceNotFound = "The ITracingService is unavailable.";
        internal const string NameOfSolution = "Solution";

        internal const string TelriNia = "TelriNia";
        internal const string NetSuite = "NetSuite";
        internal const string NSProcess = "NSProcess";
        internal const string Datascribe = "DataScribe";
        internal const string DS = "DS";
        internal const string Workflows = "Workflows";
        internal const string workflowProcessing = "WorkflowProcessing";
        internal const string Plugins = "Plugins";
        internal const string Assemblies = "Assemblies";
        internal const string BACK = "Back";
    }
}
