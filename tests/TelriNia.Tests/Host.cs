using System;
using System.IO;
using System.Linq;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

// The plug-ins run one test at a time, as the server's sandbox runs them under Mono without crashes.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TelriNia.Tests
{
    /// <summary>Starts the CRM stand-in on this repository (every part's register.xml) and reaches the jobs as
    /// the program's front ends do.</summary>
    public static class Host
    {
        public static readonly string RepoFolder = FindRepo();

        static string FindRepo()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "TelriNia.sln"))) dir = dir.Parent;
            return dir.FullName;
        }

        public static CrmServer Start() => new CrmServer(RepoFolder);

        /// <summary>Runs a DrariVan extension as a front end does: a RetrieveMultiple on the configuration entity
        /// whose name condition names the extension and whose value condition carries its input; returns the
        /// value field of the first row.</summary>
        public static string Extension(this CrmServer server, string entity, string nameField, string valueField, string name, string input)
        {
            var query = new QueryExpression(entity) { ColumnSet = new ColumnSet(valueField) };
            query.Criteria.AddCondition(nameField, ConditionOperator.Equal, name);
            query.Criteria.AddCondition(valueField, ConditionOperator.Equal, input);
            return server.Service.RetrieveMultiple(query).Entities.First().GetAttributeValue<string>(valueField);
        }
    }
}
