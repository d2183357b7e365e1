/*
 * Converts objects to and from UTF-8 JSON with DataContractJsonSerializer, and builds on those
 * helpers to post a string to a remote service and read a string back. SendDataRequest wraps its
 * input in a DataModel, serializes it, posts it and deserializes the reply with the same DataModel
 * contract, so the reply must fit that contract. BuildExceptionText flattens an exception and up
 * to two inner levels into one text.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Net;
using System;

namespace Helpers
{
    class ServiceHelper
    {
        /// <summary>
        /// Decodes the string as UTF-8 bytes and reads them through the serializer; malformed JSON
        /// makes ReadObject throw.
        /// </summary>
        public static T DeserializeJson<T>(string json)
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
            MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
            T items = (T)ser.ReadObject(stream);
            return items;
        }

        /// <summary>
        /// Writes into a memory buffer and decodes the bytes as UTF-8, the same encoding
        /// DeserializeJson uses, so the two round-trip.
        /// </summary>
        public static string SerializeJson<T>(T obj)
        {
            DataContractJsonSerializer json = new DataContractJsonSerializer(typeof(T));
            MemoryStream ms = new MemoryStream();
            json.WriteObject(ms, obj);
            string jsonString = Encoding.UTF8.GetString(ms.ToArray());
            ms.Close();
            return jsonString;
        }


        public static string SendDataRequest(string Data, string bUrl)
        {
            string retData = string.Empty;
            WebClient client = new WebClient();
            client.Headers = new WebHeaderCollection();
            client.Headers.Add("Content-Type", "application/json; charset=utf-8");
            client.Headers.Add("X-Requested-With", "application/json; charset=utf-8");
            client.Encoding = Encoding.UTF8;

            // bUrl is joined with no separator, so it must already end with a slash; upload in
            // SharePointExtension adds one before calling.
            string post_url = bUrl + "PowerAttachment/PowerAttachmentWCF.svc/EncryptData";

            // create model
            TelriNia.Xrm.PowerPack.PowerAttachment.DataModel dModel = new TelriNia.Xrm.PowerPack.PowerAttachment.DataModel()
            {
                Data = Data,
                OrgId = string.Empty            // not necessary but passed anyways
            };

            //convert dModel to json
            string sendJson = Helpers.ServiceHelper.SerializeJson<TelriNia.Xrm.PowerPack.PowerAttachment.DataModel>(dModel);

            //send
            string jsonstr = client.UploadString(post_url, "POST", sendJson);
            // An empty or whitespace reply, or a reply whose Data is empty, leaves the result as
            // string.Empty rather than null.
            if (!string.IsNullOrWhiteSpace(jsonstr))
            {
                //convert json back to model
                TelriNia.Xrm.PowerPack.PowerAttachment.DataModel outModel = Helpers.ServiceHelper.DeserializeJson<TelriNia.Xrm.PowerPack.PowerAttachment.DataModel>(jsonstr);
                if (!string.IsNullOrWhiteSpace(outModel.Data))
                    retData = outModel.Data;
            }
            return retData;
        }


        public static string BuildExceptionText(Exception ex)
        {
            string separator = "";
            System.Text.StringBuilder ErrorStack = new System.Text.StringBuilder();
            // Only the outer exception gets its stack trace; inner messages follow after " -> ".
            // If the outer message is empty or whitespace, nothing is appended and the result is
            // empty even when inner exceptions exist.
            if (!string.IsNullOrWhiteSpace(ex.Message))
            {
                ErrorStack.AppendLine(ex.Message);
                ErrorStack.AppendLine(ex.StackTrace);
                separator = " -> ";
                if (ex.InnerException != null)
                {
                    ErrorStack.Append(separator);
                    ErrorStack.Append(ex.InnerException.Message);

                    // Stops at the second inner level; deeper exceptions are not included.
                    if (ex.InnerException.InnerException != null)
                    {
                        ErrorStack.Append(" -> ");
                        ErrorStack.Append(ex.InnerException.InnerException.Message);
                    }
                }
            }
            return ErrorStack.ToString();
        }

    }

}
