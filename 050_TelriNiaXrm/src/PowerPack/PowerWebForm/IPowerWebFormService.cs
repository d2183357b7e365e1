using System.ServiceModel;
using System;

namespace TelriNia.Xrm.PowerPack.PowerWebForm
{
    /// <summary>
    /// WCF contract for managing web forms and their fields; every operation takes an OperationId
    /// and returns a Staging.Result.
    /// </summary>
    [ServiceContract]
    public interface IPowerWebFormService
    {
        /// <summary>
        /// Creates a PowerWebForm record.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="form"></param>
        [OperationContract]
        Staging.Result<int> CreateWebForm(OperationId id, WebForm form);

        /// <summary>
        /// Creates a PowerWebFormField record.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="formField"></param>
        [OperationContract]
        Staging.Result<int> CreateFormField(OperationId id, FormField formField);

        /// <summary>
        /// Updates a PowerWebForm record.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="form"></param>
        [OperationContract]
        Staging.Result<int> UpdateWebForm(OperationId id, WebForm form);

        /// <summary>
        /// Updates a PowerWebFormField record.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="formField"></param>
        [OperationContract]
        Staging.Result<int> UpdateFormField(OperationId id, FormField formField);

        /// <summary>
        /// Deletes the organization from PowerWebForm.
        /// </summary>
        /// <param name="id"></param>
        [OperationContract]
        Staging.Result<int> DeleteOrg(OperationId id);

        /// <summary>
        /// Deletes a PowerWebForm record.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="webFormId"></param>
        [OperationContract]
        Staging.Result<int> DeleteWebForm(OperationId id, Guid webFormId);

        /// <summary>
        /// Deletes a PowerWebFormField record.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="webFormFieldId"></param>
        [OperationContract]
        Staging.Result<int> DeleteWebFormField(OperationId id, Guid webFormFieldId, Guid powfWebFormId);

        /// <summary>
        /// Gets an attachment's data from CRM.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="webFormPostId"></param>
        /// <param name="powfFormFieldId"></param>
        [OperationContract]
        Staging.Result<string> GetAttachmentPayload(OperationId id, Guid webFormPostId, Guid powfFormFieldId);
    }
}
