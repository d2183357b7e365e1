/*
 * Stores a list of key/value pairs as "configuration" records through the organization service,
 * one at a time. Create starts the chain, and each record is begun with BeginCreate. Both the
 * completion callback and any failure call Next, which moves on to the following pair through the
 * UI dispatcher. A failure does not stop the run: it is recorded in Errors under that pair's key.
 * When the index passes the end of the list, CreateCompleted fires, so subscribers should attach
 * before calling Create and read Errors in their handler.
 */
using System;
using TelriNia.Xrm.OrganizationService;

namespace TelriNia.Xrm.PowerPack.PowerViewConfiguration.Models
{
    using System.Collections.Generic;

    public class CreateDefaultConfigRequest
    {
        public event EventHandler CreateCompleted = null;

        /// <summary>
        /// Starts at -1 so that the first Next moves it to 0. From then on it points at the pair
        /// whose record is currently being created.
        /// </summary>
        private int m_Index = -1;

        /// <summary>
        /// Each Key becomes part of the record's name, and each Value is stored as the record's
        /// value.
        /// </summary>
        private List<KeyValuePair<String, String>> m_CreateConfigurations = new List<KeyValuePair<String, String>>();

        private List<KeyValuePair<String, String>> m_Errors = new List<KeyValuePair<String, String>>();

        /// <summary>
        /// Initializes a new instance of the <see cref="CreateDefaultConfigRequest" /> class.
        /// </summary>
        /// <param name="configs">The configs.</param>
        public CreateDefaultConfigRequest(List<KeyValuePair<String, String>> configs)
        {
            m_CreateConfigurations = configs;
        }

        /// <summary>
        /// Gets the errors.
        /// </summary>
        public List<KeyValuePair<String, String>> Errors
        {
            get
            {
                return m_Errors;
            }
        }

        /// <summary>
        /// Creates this instance.
        /// </summary>
        public void Create()
        {
            // With an empty list, the first Next moves the index to 0, finds that 0 is not below a
            // Count of 0, and raises CreateCompleted without calling the service.
            this.Next();
        }

        /// <summary>
        /// Creates the object.
        /// </summary>
        private void CreateObject()
        {
            try
            {
                // Create
                IOrganizationService service = ServiceUtility.GetSoapService();
                // The service itself is passed as the async state, so EndCreate can finish the
                // call on the same instance. For example, a key of "orders" produces the name
                // "view_orders".
                service.BeginCreate(new Entity
                {
                    LogicalName = "configuration",
                    Attributes = new AttributeCollection
                    {
                        new TelriNia.Xrm.OrganizationService.KeyValuePair<string, object>
                        {
                            Key = "name",
                            Value = "view_" + m_CreateConfigurations[m_Index].Key
                        },
                        new TelriNia.Xrm.OrganizationService.KeyValuePair<string, object>
                        {
                            Key = "value",
                            Value = m_CreateConfigurations[m_Index].Value
                        }
                    }
                }, this.EndCreate, service);
            }
            catch (Exception ex)
            {
                // A failure raised before the request is sent is logged against the current key,
                // and the chain continues with the next pair.
                m_Errors.Add(new KeyValuePair<String, String>(m_CreateConfigurations[m_Index].Key, ServiceUtility.ConvertToString(ex)));
                this.Next();
            }
        }

        /// <summary>
        /// Ends the create.
        /// </summary>
        /// <param name="result">The result.</param>
        private void EndCreate(IAsyncResult result)
        {
            try
            {
                // End
                ((IOrganizationService)result.AsyncState).EndCreate(result);
            }
            catch (Exception ex)
            {
                m_Errors.Add(new KeyValuePair<String, String>(m_CreateConfigurations[m_Index].Key, "Unable to create Guid on Dynamics CRM. " + ServiceUtility.ConvertToString(ex)));
            }
            finally
            {
                // Runs on success and failure alike, so one failed create never halts the
                // remaining pairs.
                this.Next();
            }
        }

        /// <summary>
        /// Moves to the next configuration.
        /// </summary>
        private void Next()
        {
            // The increment and the next step are queued on the dispatcher, so the index changes
            // and the completed event are raised from there. Example with two pairs: -1→0 creates
            // the first record, 0→1 creates the second, and 1→2 equals Count, so completion fires.
            System.Windows.Deployment.Current.Dispatcher.BeginInvoke(new System.Action(delegate()
            {
                m_Index += 1;
                if (m_Index < m_CreateConfigurations.Count)
                {
                    this.CreateObject();
                }
                else
                {
                    this.OnCreateCompleted();
                }
            }));
        }

        /// <summary>
        /// Called when [create completed].
        /// </summary>
        private void OnCreateCompleted()
        {
            if (CreateCompleted != null)
            {
                CreateCompleted(this, new System.EventArgs());
            }
        }
    }
}
