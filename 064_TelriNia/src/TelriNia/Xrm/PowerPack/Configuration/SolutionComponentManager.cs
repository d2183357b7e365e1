/*
 * Looks up records of one entity by a configured list of names, remembers which names matched and
 * their ids, and uses that to answer whether all or any of the names exist or to delete the
 * matches. The constructor only stores its arguments. The first call to any public method runs a
 * single RetrieveMultiple query, and every later call reuses that cached result. Plugin assemblies
 * are deleted together with their processing steps; other entities are deleted with one Delete
 * call.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System.ServiceModel;

namespace TelriNia.Xrm.PowerPack.Configuration
{
    public class SolutionComponentManager
    {
        protected string m_strEntityName = null;
        protected string m_strNameField = null;
        protected string[] m_astrNames = null;
        protected IOrganizationService m_svc = null;
        /// <summary>
        /// Filled lazily by CheckForComponents with one entry per configured name, in the same
        /// order; null until the first public call.
        /// </summary>
        protected SearchResult[] m_asrComponents = null;

        public SolutionComponentManager(string strEntityName, string strNameField, string[] astrNames, IOrganizationService svc)
        {
            this.m_strEntityName = strEntityName;
            this.m_strNameField = strNameField;
            this.m_astrNames = astrNames;
            this.m_svc = svc;
        }

        /// <summary>
        /// Returns true when every configured name matched; with no configured names the loop never
        /// runs and the result is true.
        /// </summary>
        public bool AllExist()
        { 
            if (this.m_asrComponents == null)
            { 
                this.m_asrComponents = this.CheckForComponents();
            }

            foreach (SearchResult sr in this.m_asrComponents)
            { 
                if (!sr.Found)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true at the first matched name; returns false for an empty name list.
        /// </summary>
        public bool AnyExist()
        { 
            if (this.m_asrComponents == null)
            {
                this.m_asrComponents = this.CheckForComponents();
            }

            foreach (SearchResult sr in this.m_asrComponents)
            {
                if (sr.Found)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns false at the first given name that is known but unmatched, so later names go
        /// unchecked. A name outside the configured list throws ArgumentException unless an earlier
        /// name already returned false.
        /// </summary>
        public bool AllExist(string[] astrName)
        { 
            if (this.m_asrComponents == null)
            {
                this.m_asrComponents = this.CheckForComponents();
            }

            foreach (string strName in astrName)
            { 
                bool bFound = false;

                foreach (SearchResult sr in this.m_asrComponents)
                { 
                    if (sr.Name == strName)
                    { 
                        if (!sr.Found)
                        {
                            return false;
                        }

                        bFound = true;
                        break;
                    }
                }

                if (!bFound)
                {
                    throw new ArgumentException("A search result for '" + strName + "' could not be found.");
                }
            }

            return true;
        }

        /// <summary>
        /// Deletes only what the cached lookup found. The cache is left as it was, so AllExist and
        /// AnyExist still report the deleted records as found.
        /// </summary>
        public void DeleteAll()
        { 
            if (this.m_asrComponents == null)
            { 
                this.m_asrComponents = this.CheckForComponents();
            }

            foreach (SearchResult sr in this.m_asrComponents)
            { 
                if (sr.Found)
                {
                    if (this.m_strEntityName.Equals( "pluginassembly", StringComparison.InvariantCultureIgnoreCase))
                    {
                        this.DeletePluginAssembly(sr.Name, sr.Id);
                    }
                    else
                    {
                        this.m_svc.Delete(this.m_strEntityName, sr.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Sends one query with an In condition over all names, then builds results in m_astrNames
        /// order using exact, case-sensitive equality; the first matching record supplies the id.
        /// Example: for names {"A","B"}, if only B comes back, the result is [A not found, B
        /// found], so AllExist is false and AnyExist is true.
        /// </summary>
        protected SearchResult[] CheckForComponents()
        {
            var qe = new QueryExpression(this.m_strEntityName);
            qe.ColumnSet = new ColumnSet(this.m_strNameField);
            qe.Criteria.AddCondition(this.m_strNameField, ConditionOperator.In, m_astrNames);

            EntityCollection ec = this.m_svc.RetrieveMultiple(qe);
            SearchResult[] asrRet = new SearchResult[this.m_astrNames.Length];
            
            for (int i = 0; i < this.m_astrNames.Length; i++)
            { 
                asrRet[i]= new SearchResult(this.m_astrNames[i]);

                foreach (Entity e in ec.Entities)
                { 
                    if (e.GetAttributeValue<string>(this.m_strNameField) == this.m_astrNames[i])
                    { 
                        asrRet[i].Found = true;
                        asrRet[i].Id = e.Id;
                        break;
                    }
                }
            }

            return asrRet;
        }

        /// <summary>
        /// Looks the assembly up again by name rather than by id, with inner joins through
        /// plugintype to sdkmessageprocessingstep, so each row carries one step id. The steps are
        /// deleted first, then the assembly by id. If the assembly has no steps, the inner joins
        /// return no rows and only the assembly is deleted.
        /// </summary>
        protected void DeletePluginAssembly( string strPluginAssemblyName, Guid idPlugInAssembly)
        { 
            // pluginassembly has TONS of dependencies so we need to jump through some hurficane
            // hoops to get it out.

            var qe = new QueryExpression( "pluginassembly");
            qe.ColumnSet = new ColumnSet( "pluginassemblyid");
            qe.Criteria.AddCondition("name", ConditionOperator.Equal, strPluginAssemblyName);

            LinkEntity typeLink = new LinkEntity("pluginassembly", "plugintype", "pluginassemblyid", "pluginassemblyid", JoinOperator.Inner);
            qe.LinkEntities.Add(typeLink);

            LinkEntity stepLink = new LinkEntity("plugintype", "sdkmessageprocessingstep", "plugintypeid", "plugintypeid", JoinOperator.Inner);
            stepLink.Columns = new ColumnSet("sdkmessageprocessingstepid");
            stepLink.EntityAlias = "MyStep";
            typeLink.LinkEntities.Add(stepLink);

            EntityCollection ec = this.m_svc.RetrieveMultiple(qe);

            foreach (Entity e in ec.Entities)
            {
                // Linked columns arrive as an AliasedValue keyed "alias.column"; rows without one
                // are skipped.
                if (e.Attributes.ContainsKey("MyStep.sdkmessageprocessingstepid"))
                {
                    Guid id = (Guid)e.GetAttributeValue<AliasedValue>("MyStep.sdkmessageprocessingstepid").Value;
                    this.m_svc.Delete("sdkmessageprocessingstep", id);
                }
            }

            this.m_svc.Delete("pluginassembly", idPlugInAssembly);
        }

        protected class SearchResult
        {
            public SearchResult(string strName)
            {
                this.Name = strName;
                this.Found = false;
            }

            public string Name { get; set; }
            public bool Found { get; set; }
            public Guid Id { get; set; }
        }
    }
}
