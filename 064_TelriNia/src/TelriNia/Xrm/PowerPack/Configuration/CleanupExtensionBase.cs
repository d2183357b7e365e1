using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;

namespace TelriNia.Xrm.PowerPack.Configuration
{
    /// <summary>
    /// Base of the add-ons' uninstall-cleanup extensions. The first list names the add-on's own
    /// components, the second the data removed together with them. A name ending in ".dll" is a
    /// plug-in assembly; a name with capitals is an SDK message (entity logical names are lower case) and
    /// stands for the add-on's steps on it, those of the plug-in types whose assemblyname is the
    /// extension's namespace; any other name is an entity logical name ("entity.attribute" counts for its
    /// entity; empty names are skipped). Without parameters it reports whether any component still
    /// exists (read by Common.SolutionCleanup.ComponentValidator); with "Delete" it first removes the
    /// records of both lists, the assemblies with their steps.
    /// </summary>
    [DataContract]
    public abstract class CleanupExtensionBase : DrariVan
    {
        protected string[] m_astrComponents;
        protected string[] m_astrData;

        protected CleanupExtensionBase(string[] astrComponents, string[] astrData)
        {
            m_astrComponents = astrComponents ?? new string[0];
            m_astrData = astrData ?? new string[0];
        }

        protected CleanupExtensionBase(DataCleanupOption[] aoptComponents, DataCleanupOption[] aoptData)
            : this(aoptComponents.Select(opt => opt.ToString()).ToArray(), aoptData.Select(opt => opt.ToString()).ToArray())
        {
        }

        [DataMember]
        public bool AnyExist { get; set; }

        [DataMember]
        public bool Success { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }

        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            if ("Delete".Equals(strParams, StringComparison.InvariantCultureIgnoreCase))
            {
                foreach (string strName in m_astrComponents.Concat(m_astrData))
                {
                    if (IsAssembly(strName))
                        AssemblyManager(strName, svc).DeleteAll();
                    else if (IsMessage(strName))
                        foreach (Entity step in Steps(strName, svc).Entities) svc.Delete(step.LogicalName, step.Id);
                    else if (EntityOf(strName) != null)
                        DeleteRecords(EntityOf(strName), svc);
                }
            }

            AnyExist = m_astrComponents.Any(strName => IsAssembly(strName) ? AssemblyManager(strName, svc).AnyExist()
                                                                           : IsMessage(strName) ? Steps(strName, svc).Entities.Count > 0
                                                                           : EntityOf(strName) != null && RecordsExist(EntityOf(strName), svc));
            Success = true;
            return ToJSONString();
        }

        protected static bool IsAssembly(string strName)
        {
            return strName != null && strName.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase);
        }

        protected static bool IsMessage(string strName)
        {
            return strName != null && strName.Any(char.IsUpper);
        }

        protected EntityCollection Steps(string strMessage, IOrganizationService svc)
        {
            var query = new QueryExpression("sdkmessageprocessingstep") { ColumnSet = new ColumnSet(false) };
            query.AddLink("sdkmessage", "sdkmessageid", "sdkmessageid").LinkCriteria.AddCondition("name", ConditionOperator.Equal, strMessage);
            query.AddLink("plugintype", "plugintypeid", "plugintypeid").LinkCriteria.AddCondition("assemblyname", ConditionOperator.Equal, GetType().Namespace);
            return svc.RetrieveMultiple(query);
        }

        protected static SolutionComponentManager AssemblyManager(string strFileName, IOrganizationService svc)
        {
            return new SolutionComponentManager("pluginassembly", "name", new[] { Path.GetFileNameWithoutExtension(strFileName) }, svc);
        }

        protected static string EntityOf(string strName)
        {
            return string.IsNullOrWhiteSpace(strName) ? null : strName.Split('.')[0].Trim();
        }

        protected static bool RecordsExist(string strEntity, IOrganizationService svc)
        {
            var query = new QueryExpression(strEntity) { ColumnSet = new ColumnSet(false), TopCount = 1 };
            return svc.RetrieveMultiple(query).Entities.Count > 0;
        }

        protected static void DeleteRecords(string strEntity, IOrganizationService svc)
        {
            var query = new QueryExpression(strEntity) { ColumnSet = new ColumnSet(false) };
            List<Entity> lstRecords;
            // Each round deletes one page, so the next query starts again at the first remaining page.
            while ((lstRecords = svc.RetrieveMultiple(query).Entities.ToList()).Count > 0)
            {
                foreach (Entity ent in lstRecords)
                {
                    svc.Delete(strEntity, ent.Id);
                }
            }
        }
    }
}
