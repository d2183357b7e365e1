/*
 * Declares one part of a partial, data-contract class that inherits DrariVan and gathers fixed
 * names with a call result. String constants name bracket-quoted database tables, posp_-prefixed
 * entity names, record timestamp fields and four regional service endpoints. Three serialized
 * properties report a success flag, a message and a data string from private fields, which only
 * code inside the class can change.
 */
using TelriNia.Xrm.Common;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Extensions {
    using A = TelriNia.Xrm.PowerPack.PowerSurveyPlus.Extensions.Helper.Utility;

    [System.Runtime.Serialization.DataContract]
    public partial class CloudDBMigrationExtension : DrariVan {

        const string C_NAMESPACE = "PowerSurveyPlus";

        public const string INSERT_GOOD = "OK";
        public const string INSERT_BAAD = "x";

        //#### table for azura db
        const string C_TBL_ORG = "[org]";//org org id
        /// <summary>
        /// The square brackets quote each table name as an identifier, so names that are also SQL
        /// keywords can go straight into query text.
        /// </summary>
        const string C_TBL_SURVEY = "[survey]";
        const string C_TBL_ANSWER = "[answer]";
        const string C_TBL_QUESTION = "[question]";
        const string C_TBL_ALLDATA = "[all_data]";
        const string C_TBL_ALLANSWER = "[all_answer]";
        const string C_TBL_ALLSURVEY = "[all_survey]";
        const string C_TBL_EXPRESSION = "[expression]";
        const string C_TBL_ALLQUESTION = "[all_question]";
        const string C_TBL_PAGESECTION = "[page_section]";
        const string C_TBL_TARGET_CLOUD = "[target_cloud]";
        const string C_TBL_CURRENT_CLOUD = "[current_cloud]";
        const string C_TBL_CHNAGE_CLOUD = "[change_cloud]";
        const string C_TBL_CHECK_LICENSE = "[check_license]";
        //#### end table for azura db


        public const string ENTITY_CONFIG = "posp_powersurveyplusconfiguration";
        public const string ENTITY_SURVEY = "posp_survey";
        public const string ENTITY_PAGE = "posp_page";
        public const string ENTITY_SECTION = "posp_section";
        public const string ENTITY_QUESTION = "posp_surveyquestion";
        public const string ENTITY_ANSWER = "posp_answer";
        public const string ENTITY_AXN_EXPRESSION = "posp_expression";
        /// <summary>
        /// createdon and modifiedon are the entity fields holding each record's creation and
        /// last-change timestamps.
        /// </summary>
        public const string FIELD_CREATED_ON = "createdon";
        public const string FIELD_MODIFIED_ON = "modifiedon";

        public const string AZURE_CENTRAL_US = "https://central.survey-cloud.example/powersurveyplus/services/SurveyDesignService.svc";
        public const string AZURE_EAST_ASIA = "https://eastasia.survey-cloud.example/powersurveyplus/services/SurveyDesignService.svc";
        public const string AZURE_WEST_EUROPE = "https://westeurope.survey-cloud.example/powersurveyplus/services/SurveyDesignService.svc";
        public const string AZURE_BRAZIL_SOUTH = "https://brazil.survey-cloud.example/powersurveyplus/services/SurveyDesignService.svc";

        /// <summary>
        /// Has no DataMember attribute, so the data contract serializer leaves this field out of
        /// serialized output.
        /// </summary>
        public string CurrentSurveyID = string.Empty;

        bool bSuccess = false;
        [System.Runtime.Serialization.DataMember]
        public bool Success { 
            get {
                return bSuccess;
            }
            // The setter ignores its value, so deserializing keeps bSuccess false; only code
            // inside the class sets the result.
            set {
            }
        }

        /// <summary>
        /// Message begins as the string A._i returns for this key and keeps it until class code
        /// assigns cMessage.
        /// </summary>
        string cMessage = A._i(29781);
        [System.Runtime.Serialization.DataMember]
        public string Message { 
            get {
                return cMessage;
            }
            set {
            }
        }

        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        string cData = string.Empty;
        [System.Runtime.Serialization.DataMember]
        public string Data { 
            get {
                return cData;
            }
            set {
            }
        }


        /// <summary>
        /// Static and not a DataMember, so one value is shared by every instance in the process and
        /// is never serialized.
        /// </summary>
        public static bool REAL_PUSH = true; // true

    }
}
