/*
 * Holds the settings that locate a licence record: an entity name, a key, attribute names with
 * their expected values, and a JSON-response flag kept in a backing field.
 */
namespace TelriNia.Xrm.PowerPack
{
    public class ConfigurationEntity
    {
        /// <summary>
        /// Backing field for JsonResponse, which reads false until a caller sets it.
        /// </summary>
        protected bool m_bJsonResponse = false;

        #region Properties

        public string EntityName { get; set; }
          public string PrimaryKey { get; set; }
          public string POName { get; set; }
          public string PONameValue { get; set; }
        public string POValue { get; set; }
        public string POValueValue { get; set; }
        public bool JsonResponse
        {
            get
            {
                return m_bJsonResponse;
            }
            set
            {
                m_bJsonResponse = value;
            }
        }


        #endregion
    }
}
