/*
 * Holds plain data in private backing fields behind public get/set properties, with no logic of
 * their own. Result<T> is the success, message and payload wrapper that Utility.TryParseJSON
 * fills. The other three classes carry Guid keys, strings and timestamps for a web-form activity,
 * its per-field name/value details and an attachment entry. None of them carries data-contract
 * attributes, so DataContractJsonSerializer in Utility maps their public read/write properties to
 * JSON members of the same names.
 */
using System;
using System.Collections.Generic;

namespace TelriNia.Xrm.PowerPack.PowerWebForm
{
    /// <summary>
    /// Wraps an operation's outcome so callers can test Success before reading Data. Message is
    /// filled only on failure by TryParseJSON.
    /// </summary>
    public class Result<T>
    {
        /// <summary>
        /// Starts false, so a Result that no code has marked successful reports failure by default.
        /// </summary>
        bool _Success = false;
        string _Message;
        /// <summary>
        /// Stays default(T) (null for reference types) unless a successful parse assigns it, so
        /// Data is meaningful only when Success is true.
        /// </summary>
        T _Data = default(T);

        public bool Success
        {
            get
            {
                return _Success;
            }
            set
            {
                _Success = value;
            }
        }
        public string Message
        {
            get
            {
                return _Message;
            }
            set
            {
                _Message = value;
            }
        }
        public T Data
        {
            get
            {
                return _Data;
            }
            set
            {
                _Data = value;
            }
        }
    }

    /// <summary>
    /// Groups a form identifier, subject and timestamp with a list of detail records.
    /// </summary>
    public class WebFormActivity
    {
        Guid _WebFormId;
        string _Subject;
        /// <summary>
        /// A DateTime field left unset holds DateTime.MinValue, not the current time. The same
        /// applies to the timestamp fields in the other classes here.
        /// </summary>
        DateTime _OverriddenCreatedOn;
        /// <summary>
        /// Left null, not an empty list, so code that reads or adds to ActivityDetails must first
        /// check for or assign a list.
        /// </summary>
        List<WebFormActivityDetail> _ActivityDetails = null;

        public Guid WebFormId
        {
            get
            {
                return _WebFormId;
            }
            set
            {
                _WebFormId = value;
            }
        }
        public string Subject
        {
            get
            {
                return _Subject;
            }
            set
            {
                _Subject = value;
            }
        }
        public DateTime OverriddenCreatedOn
        {
            get
            {
                return _OverriddenCreatedOn;
            }
            set
            {
                _OverriddenCreatedOn = value;
            }
        }
        public List<WebFormActivityDetail> ActivityDetails
        {
            get
            {
                return _ActivityDetails;
            }
            set
            {
                _ActivityDetails = value;
            }
        }
    }

    /// <summary>
    /// One name/value pair for one form field. It holds two Guids that refer to the owning activity
    /// and the field; both are Guid.Empty until set.
    /// </summary>
    public class WebFormActivityDetail
    {
        Guid _WebFormActivityId;
        Guid _FormFieldId;
        string _Name;
        string _Value;
        DateTime _OverriddenCreatedOn;

        public Guid WebFormActivityId
        {
            get
            {
                return _WebFormActivityId;
            }
            set
            {
                _WebFormActivityId = value;
            }
        }
        public Guid FormFieldId
        {
            get
            {
                return _FormFieldId;
            }
            set
            {
                _FormFieldId = value;
            }
        }
        public string Name
        {
            get
            {
                return _Name;
            }
            set
            {
                _Name = value;
            }
        }
        public string Value
        {
            get
            {
                return _Value;
            }
            set
            {
                _Value = value;
            }
        }

        public DateTime OverriddenCreatedOn
        {
            get
            {
                return _OverriddenCreatedOn;
            }
            set
            {
                _OverriddenCreatedOn = value;
            }
        }
    }

    /// <summary>
    /// Carries three Guid references, a pull flag, a status string, an execution time and a
    /// message. Every one starts at its type default.
    /// </summary>
    public class WebFormActivityDetailAttachment
    {
        Guid _WebFormPostId;
        Guid _PowfFormFieldId;
        Guid _AnnotationId;
        /// <summary>
        /// Defaults to false when the value is not set.
        /// </summary>
        Boolean _PullAttachments;
        string _Status;
        DateTime _ExecutedOn;
        string _Message;

        public Guid WebFormPostId
        {
            get
            {
                return _WebFormPostId;
            }
            set
            {
                _WebFormPostId = value;
            }
        }
        public Guid PowfFormFieldId
        {
            get
            {
                return _PowfFormFieldId;
            }
            set
            {
                _PowfFormFieldId = value;
            }
        }
        public Guid AnnotationId
        {
            get
            {
                return _AnnotationId;
            }
            set
            {
                _AnnotationId = value;
            }
        }
        public Boolean PullAttachments
        {
            get
            {
                return _PullAttachments;
            }
            set
            {
                _PullAttachments = value;
            }
        }
        public string Status
        {
            get
            {
                return _Status;
            }
            set
            {
                _Status = value;
            }
        }
        public DateTime ExecutedOn
        {
            get
            {
                return _ExecutedOn;
            }
            set
            {
                _ExecutedOn = value;
            }
        }
        public string Message
        {
            get
            {
                return _Message;
            }
            set
            {
                _Message = value;
            }
        }
    }
}
