/*
 * Declares the WCF contract that CommonMethods calls through its channel factories. It has a test
 * operation, a delete by entity logical name and id, and an insert and update pair for each of
 * seven survey design types. Every write operation takes first the OrgInfo identifying the
 * organization, and reports its outcome through Result<string>, whose Success flag the callers
 * check.
 */
using System;
using System.ServiceModel;
using TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Services
{
    [ServiceContract]
    public interface ISurveyDesignService
    {
        [OperationContract]
        string GetData(int value);

        /// <summary>
        /// Called by CommonMethods.DeleteData. The record to remove is named by its entity logical
        /// name and Guid rather than passed as a typed object.
        /// </summary>
        [OperationContract]
        Result<string> Delete(
            OrgInfo orgInfo,
            string logicalName,
            Guid id);
        
        /// <summary>
        /// PushData picks each Insert/Update pair below from the runtime type of the pushed object
        /// and from the message name, Create or Update.
        /// </summary>
        [OperationContract]
        Result<string> InsertOrgFeatureData(
            OrgInfo orgInfo,
            OrgFeature orgDataReceived
        );
        
        [OperationContract] 
        Result<string> UpdateOrgFeatureData(
            OrgInfo orgInfo,
            OrgFeature orgDataReceived
        );

        [OperationContract]
        Result<string> InsertSurveyData(
            OrgInfo orgInfo,
            Survey surveyReceived
            );
        
        [OperationContract]
        Result<string> UpdateSurveyData(
            OrgInfo orgInfo,
            Survey surveyReceived
        );

        [OperationContract]
        Result<string> InsertPageData(
            OrgInfo orgInfo,
            Page pageReceived
        );
        
        [OperationContract]
        Result<string> UpdatePageData(
            OrgInfo orgInfo,
            Page pageReceived
            );

        [OperationContract]
        Result<string> InsertSectionData(
            OrgInfo orgInfo,
            Section sectionReceived
        );
        
        [OperationContract]
        Result<string> UpdateSectionData(
            OrgInfo orgInfo,
            Section sectionReceived
        );

        /// <summary>
        /// PushData sends Question and Answer calls over the binding with the 55-second send
        /// timeout.
        /// </summary>
        [OperationContract]
        Result<string> InsertQuestionData(
            OrgInfo orgInfo,
            Question questionReceived
        );
        
        [OperationContract]
        Result<string> UpdateQuestionData(
            OrgInfo orgInfo,
            Question questionReceived
        );

        [OperationContract]
        Result<string> InsertAnswerData(
            OrgInfo orgInfo,
            Answer answerReceived
        );
        
        [OperationContract]
        Result<string> UpdateAnswerData(
            OrgInfo orgInfo,
            Answer answerReceived
        );

        [OperationContract]
        Result<string> InsertExpressionData(
            OrgInfo orgInfo,
            ActionExpression expressionReceived
        );
        
        [OperationContract]
        Result<string> UpdateExpressionData(
            OrgInfo orgInfo,
            ActionExpression expressionReceived
        );
    }
}
