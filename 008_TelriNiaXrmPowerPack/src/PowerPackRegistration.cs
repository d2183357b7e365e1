/*
 * Presents a power-pack registration record to a data-bound form as a view model, and sends that
 * record to a registration service. Every account, card and portal property reads and writes one
 * attribute dictionary inside the current Data record. That record is replaced wholesale whenever
 * the service returns a successful result. Retrieve asks the service for the record, while Submit,
 * Unsubscribe and CheckIn first stamp an action onto it and then save it. Both service calls
 * complete asynchronously, and the save reply raises the completion event that matches the stamped
 * action. Validation results are held per property and surfaced through INotifyDataErrorInfo.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Json;
using System.Text;
using System.Windows.Controls;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using schemas.microsoft.com.xrm._2011.Contracts;
using TelriNia.Xrm.PowerPack.Service;

namespace TelriNia.Xrm.PowerPack
{
    /// <summary>
    /// Entity wrapper with object model properties
    /// </summary>
    public partial class PowerPackRegistration : INotifyDataErrorInfo, INotifyPropertyChanged
    {
        // Prefixes
        private const string RegistrationPrefix = "po_reg.";
        private const string CreditPrefix = "po_cre.";
        private const string RfPrefix = "po_rfe.";

        // Actions
        private const string ActionCheckIn = "checkin";
        private const string ActionUnsubscribe = "unsubscribe";
        private const string ActionSubmit = "submit";

        // Service
        private IRegistration _iRegistration;
        private RegistrationClient _registrationClient;

        // Data
        private OrganizationData _eCrmOrg;
        /// <summary>
        /// Built once in the constructor and passed unchanged to every RetrieveAsync and SaveAsync
        /// call, so it identifies the server URL, pack code and organisation for the object's whole
        /// lifetime.
        /// </summary>
        private OperationId _registrationOperationId;

        // Registration
        private Data _registrationData;
        private List<PicklistItem> _creditCardTypes;
        private List<PicklistItem> _monthList;
        private List<PicklistItem> _yearList;
        /// <summary>
        /// Only the buy flag is read by Submit, IsValidRegistration and SetRegistrationData. The
        /// try flag is stored and notified but never consulted in this class.
        /// </summary>
        private bool _actionIsBuy = false;
        private bool _actionIsTry = true;
        private bool _isBusy = false;
        /// <summary>
        /// When true, IsValidRegistration also requires the portal user ID and password.
        /// </summary>
        private bool _crmLoginRequired = false;

        // Validation
        private Dictionary<string, List<string>> _errors = new Dictionary<string, List<string>>();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="registration"></param>
        public PowerPackRegistration(IRegistration registration)
        {
            // The handlers are attached before any request is made, so no completion is missed.
            // RetrieveKey runs before the organisation data is read.
            _iRegistration = registration;

            _registrationClient = new RegistrationClient(registration.ConfigKey);
            _registrationClient.RetrieveCompleted += RegistrationClient_RetrieveCompleted;
            _registrationClient.SaveCompleted += RegistrationClient_SaveCompleted;

            RetrieveKey();

            _eCrmOrg = ServerUtility.GetOrganizationData(true);
            // Without organisation data the registration is told, as PowerPackLoader does, and the
            // operation id carries an empty organisation.
            if (_eCrmOrg == null)
            {
                // The host is told of the failure, but construction continues with an empty
                // OrganizationData. The operation id is then built from that object's default
                // values.
                _iRegistration.RegistrationResponse(false, "Issue with registration: could not retrieve the organization unique name and Id");
                _eCrmOrg = new OrganizationData();
            }

            // Starts as Unregistered with an empty attribute dictionary. Until a retrieve
            // succeeds, every GetValue-based getter returns null, ShowSubmitOption is true, and
            // SetRegistrationData adds psg_orgname.
            _registrationData = new Data()
            {
                Status = RegistrationStatus.Unregistered
            };
            _registrationData.Attributes = new Dictionary<string, object>();

            // OrgId is the organisation Id converted with ToString, and OrgName is the unique name
            // rather than the display Name that psg_orgname uses.
            _registrationOperationId = new OperationId()
            {
                Client = ServerUtility.GetServerUrl(),
                Code = _iRegistration.PowerPackCode,
                OrgId = _eCrmOrg.Id.ToString(),
                OrgName = _eCrmOrg.UniqueName
            };
            // Stays empty until a retrieve returns a cc_type picklist.
            _creditCardTypes = new List<PicklistItem>();
            // Month values 1 to 12 are the int values that CCMonth stores and that validation
            // checks for presence.
            _monthList = new List<PicklistItem>
            {
                new PicklistItem
                {
                    Label = "January",
                    Value = 1
                },
                new PicklistItem
                {
                    Label = "February",
                    Value = 2
                },
                new PicklistItem
                {
                    Label = "March",
                    Value = 3
                },
                new PicklistItem
                {
                    Label = "April",
                    Value = 4
                },
                new PicklistItem
                {
                    Label = "May",
                    Value = 5
                },
                new PicklistItem
                {
                    Label = "June",
                    Value = 6
                },
                new PicklistItem
                {
                    Label = "July",
                    Value = 7
                },
                new PicklistItem
                {
                    Label = "August",
                    Value = 8
                },
                new PicklistItem
                {
                    Label = "September",
                    Value = 9
                },
                new PicklistItem
                {
                    Label = "October",
                    Value = 10
                },
                new PicklistItem
                {
                    Label = "November",
                    Value = 11
                },
                new PicklistItem
                {
                    Label = "December",
                    Value = 12
                }
            };
            int year = DateTime.Today.Year;
            int month = int.Parse(DateTime.Today.ToString("MM"));
            _yearList = new List<PicklistItem>();
            // Produces exactly ten year entries, labelled from the current year upward in steps of
            // one.
            for (int i = 0; i < 10; i++, year++, month++)
            {
                _yearList.Add(new PicklistItem
                {
                    Label = year.ToString(),
                    Value = month
                });
            }
        }

        #region Properties

        /// <summary>
        /// True only for the Trial status. Unregistered, Subscribed and any other status give
        /// false.
        /// </summary>
        public bool Trial
        {
            get
            {
                return (_registrationData.Status == RegistrationStatus.Trial);
            }
        }
        /// <summary>
        /// Indexes and unboxes the attribute directly. It can only be read once the record holds an
        /// "expired" entry containing a bool; otherwise the lookup or the cast throws.
        /// </summary>
        public bool Expired
        {
            get
            {
                return (bool)_registrationData.Attributes["expired"];
            }
        }

        /// <summary>
        /// Returns null when the key is absent. When it is present, the stored value must be a
        /// DateTime or null for the cast to succeed.
        /// </summary>
        public DateTime? Expiration
        {
            get
            {
                return _registrationData.Attributes.ContainsKey("expiration_date") ?
                    (DateTime?)_registrationData.Attributes["expiration_date"]:
                    null;
            }
        }
        public string Description
        {
            get
            {
                return _registrationData.Description;
            }
        }
        public List<PicklistItem> CreditCardTypes
        {
            get { return _creditCardTypes; }
        }
        public List<PicklistItem> MonthList
        {
            get { return _monthList; }
        }
        public List<PicklistItem> YearList
        {
            get { return _yearList; }
        }
        public bool ActionIsBuy
        {
            get { return _actionIsBuy; }
            set
            {
                _actionIsBuy = value;
                RaisePropertyChanged("ActionIsBuy");
            }
        }
        public bool ActionIsTry
        {
            get { return _actionIsTry; }
            set
            {
                _actionIsTry = value;
                RaisePropertyChanged("ActionIsTry");
            }
        }
        /// <summary>
        /// Unregistered or Trial. Submit uses this together with ActionIsBuy to decide whether the
        /// EULA must be accepted first.
        /// </summary>
        public bool ShowSubmitOption
        {
            get
            {
                return _registrationData.Status == RegistrationStatus.Unregistered ||
                    _registrationData.Status == RegistrationStatus.Trial;
            }
        }
        /// <summary>
        /// Only a Subscribed record offers unsubscribing.
        /// </summary>
        public bool ShowUnsubscribe
        {
            get
            {
                return _registrationData.Status == RegistrationStatus.Subscribed;
            }
        }
        public RegistrationStatus Status
        {
            get { return _registrationData.Status; }
        }
        /// <summary>
        /// Raises a change so bindings can show progress. Retrieve, the submit path and Unsubscribe
        /// set it to true, and every branch of both completion handlers clears it.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                RaisePropertyChanged("IsBusy");
            }
        }
        /// <summary>
        /// Unlike ActionIsBuy, ActionIsTry and IsBusy, this setter raises no PropertyChanged.
        /// </summary>
        public bool CrmLoginRequired
        {
            get { return _crmLoginRequired; }
            set
            {
                _crmLoginRequired = value;
            }
        }

        // Account fields
        [Display(Name = "")]
        public string FirstName
        {
            // Each account property proxies one short attribute key. The `as string` cast makes a
            // missing or non-string value read as null, and SetValue inserts the key or overwrites
            // it.
            get { return GetValue("firstname") as string; }
            set { SetValue("firstname", value); }
        }
        [Display(Name = "")]
        public string LastName
        {
            get { return GetValue("lastname") as string; }
            set { SetValue("lastname", value); }
        }
        [Display(Name = "")]
        public string Company
        {
            get { return GetValue("company") as string; }
            set { SetValue("company", value); }
        }
        [Display(Name = "")]
        public string MainPhone
        {
            get { return GetValue("phone1") as string; }
            set { SetValue("phone1", value); }
        }
        [Display(Name = "")]
        public string EmailAddress1
        {
            get { return GetValue("email1") as string; }
            set { SetValue("email1", value); }
        }
        [Display(Name = "")]
        public string AddressLine1
        {
            get { return GetValue("add1") as string; }
            set { SetValue("add1", value); }
        }
        public string AddressLine2
        {
            // Unlike AddressLine1, this line is not checked by IsValidRegistration.
            get { return GetValue("add2") as string; }
            set { SetValue("add2", value); }
        }
        [Display(Name = "")]
        public string City
        {
            get { return GetValue("city") as string; }
            set { SetValue("city", value); }
        }
        [Display(Name = "")]
        public string StateOrProvince
        {
            get { return GetValue("state") as string; }
            set { SetValue("state", value); }
        }
        [Display(Name = "")]
        public string PostalCode
        {
            get { return GetValue("zip") as string; }
            set { SetValue("zip", value); }
        }
        [Display(Name = "")]
        public string Country
        {
            get { return GetValue("country") as string; }
            set { SetValue("country", value); }
        }



        // CC Fields
        [Display(Name = "")]
        public string CCName
        {
            get { return GetValue("cc_name") as string; }

            set { SetValue("cc_name", value); }
        }
        [Display(Name = "")]
        public int? CCType
        {
            // Stored as an OptionSetValue wrapper rather than a bare int. The getter unwraps it
            // and yields null when the attribute is missing or of another type.
            get 
            {
                int? cardType = null;
                OptionSetValue value = GetValue("cc_type") as OptionSetValue;
                if (value != null)
                {
                    cardType = value.Value;
                }

                return cardType; 
            }
            // The `(int)value` cast means that assigning null throws InvalidOperationException
            // instead of clearing the attribute.
            set { SetValue("cc_type", new OptionSetValue { Value = (int)value }); }
        }
        [Display(Name = "")]
        public string CCNumber
        {
            get { return GetValue("cc_number") as string; }
            set { SetValue("cc_number", value); }
        }
        [Display(Name = "")]
        public int? CCYear
        {
            // `as int?` gives the boxed int when one is stored, and null when the key is missing
            // or holds another type.
            get { return GetValue("cc_year") as int?; }
            set { SetValue("cc_year", value); }
        }
        [Display(Name = "")]
        public int? CCMonth
        {
            get { return GetValue("cc_month") as int?; }
            set { SetValue("cc_month", value); }
        }
        [Display(Name = "")]
        public string CCV
        {
            get { return GetValue("cc_security") as string; }
            set { SetValue("cc_security", value); }
        }
        [Display(Name = "")]
        public string CCAddressLine1
        {
            get { return GetValue("cc_add1") as string; }
            set { SetValue("cc_add1", value); }
        }
        public string CCAddressLine2
        {
            // Like AddressLine2, this is never validated, even when buying.
            get { return GetValue("cc_add2") as string; }
            set { SetValue("cc_add2", value); }
        }
        [Display(Name = "")]
        public string CCCity
        {
            get { return GetValue("cc_city") as string; }
            set { SetValue("cc_city", value); }
        }
        [Display(Name = "")]
        public string CCStateOrProvince
        {
            get { return GetValue("cc_state") as string; }
            set { SetValue("cc_state", value); }
        }
        [Display(Name = "")]
        public string CCPostalCode
        {
            get { return GetValue("cc_zip") as string; }
            set { SetValue("cc_zip", value); }
        }
        [Display(Name = "")]
        public string CCCountry
        {
            get { return GetValue("cc_country") as string; }
            set { SetValue("cc_country", value); }
        }

        [Display(Name = "")]
        public string RFUid
        {
            // The portal credentials are validated only while CrmLoginRequired is true.
            get { return GetValue("rf_uid") as string; }
            set { SetValue("rf_uid", value); }
        }

        [Display(Name = "")]
        public string RFPwd
        {
            get { return GetValue("rf_pwd") as string; }
            set { SetValue("rf_pwd", value); }
        }

        #endregion Properties

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The event is raised only when a handler is attached. Callers pass an empty name to
        /// signal that every property changed.
        /// </summary>
        public void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion // INotifyPropertyChanged Members

        #region INotifyDataErrorInfo Members

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        /// <summary>
        /// Only errors for a named property are returned. An empty name, or a property with no
        /// entry, gives null, so no object-level errors are reported.
        /// </summary>
        public System.Collections.IEnumerable GetErrors(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName) ||
                !_errors.ContainsKey(propertyName))
                return null;

            return _errors[propertyName];
        }

        /// <summary>
        /// Counts keys, so the result reflects whichever keys the last validation run left in
        /// place.
        /// </summary>
        public bool HasErrors
        {
            get
            {
                return _errors.Count > 0;
            }
        }

        public void RaiseErrorsChanged(string propertyName)
        {
            if (ErrorsChanged != null)
            {
                this.ErrorsChanged(this, new DataErrorsChangedEventArgs(propertyName));
            }
        }

        #endregion // INotifyDataErrorInfo

        #region Events


        public event EventHandler<PowerPackRegistrationEventArgs> RetrieveCompleted;

        /// <summary>
        /// Handles three outcomes. A transport exception and a server status of Error both leave
        /// the current record untouched. Any other status replaces the record and reports success.
        /// In every branch the host is notified before RetrieveCompleted fires, and IsBusy is
        /// cleared.
        /// </summary>
        private void RegistrationClient_RetrieveCompleted(object sender, RetrieveCompletedEventArgs e)
        {
            // Clears the "Retrieving registration..." text set by Retrieve.
            _iRegistration.RegistrationMessage("");

            // Check for general service errors
            if (e.Error != null)
            {
                // Format error if available
                string promptMessage = TranslateException(e.Error);

                // Communicate failure message
                _iRegistration.RegistrationResponse(false, "Preface - "+promptMessage);
                IsBusy = false;

                // Raise Completed event with details
                OnRetrieveCompleted(false, promptMessage);
            }
            else
            {
                if (e.Result.Status == RegistrationStatus.Error)
                {
                    // Retrieve prompt message
                    string promptMessage = e.Result.Attributes["error_message"].ToString();

                    // Communicate failure message
                    _iRegistration.RegistrationResponse(false, promptMessage);
                    IsBusy = false;

                    // Raise Completed event with details
                    OnRetrieveCompleted(false, promptMessage);
                }
                else
                {
                    // Update registration data
                    _registrationData = e.Result;

                    // Update cc types if available
                    if (e.Result.Picklists != null && e.Result.Picklists.ContainsKey("cc_type"))
                    {
                        // Copies the server's list into a new one. The current list is kept when
                        // the result has no cc_type picklist.
                        _creditCardTypes = new List<PicklistItem>(e.Result.Picklists["cc_type"]);
                    }

                    // The empty property name tells bindings to re-read all properties, because
                    // the whole record has changed.
                    RaisePropertyChanged("");

                    _iRegistration.RegistrationResponse(true, "");
                    IsBusy = false;

                    // Raise Completed event with details
                    OnRetrieveCompleted(true, string.Empty);
                }
            }
        }

        public event EventHandler<PowerPackRegistrationEventArgs> SubmitCompleted;

        public event EventHandler<PowerPackRegistrationEventArgs> UnsubscribeCompleted;

        public event EventHandler<PowerPackRegistrationEventArgs> CheckInCompleted;

        public event EventHandler<PowerPackRegistrationEventArgs> SaveKeyCompleted;

        /// <summary>
        /// Mirrors the retrieve handler, but routes completion through OnError using the action
        /// stamped before the save. The success branch does not call RegistrationResponse on the
        /// host. The ribbon cache is removed only after a save the server accepted.
        /// </summary>
        private void RegistrationClient_SaveCompleted(object sender, SaveCompletedEventArgs e)
        {
            _iRegistration.RegistrationMessage("");

            // Check for general service errors
            if (e.Error != null)
            {
                // Format error if available
                string promptMessage = TranslateException(e.Error);

                // Communicate failure message
               _iRegistration.RegistrationResponse(false, "Preface - " + promptMessage);
                IsBusy = false;

                // Raise Completed event with details
                OnError(_registrationData.Action, false, promptMessage);
            }
            else
            {
                if (e.Result.Status == RegistrationStatus.Error)
                {
                    // Retrieve prompt message
                    string promptMessage = e.Result.Attributes["error_message"].ToString();

                    // Communicate failure message
                    _iRegistration.RegistrationResponse(false, promptMessage);
                    IsBusy = false;

                    // Raise Completed event with details
                    OnError(_registrationData.Action, false, promptMessage);
                }
                else
                {
                    // Update registration data
                    string currentAction = _registrationData.Action;
                    _registrationData = e.Result;

                    RaisePropertyChanged(""); 

                    IsBusy = false;

                    // Raise Completed event with details based on what action was called
                    OnError(currentAction, true, string.Empty);

                    RemoveServerRibbonCache();
                }
            }
        }

        /// <summary>
        /// This and the following four helpers raise their event only when a handler is attached,
        /// and wrap the outcome in PowerPackRegistrationEventArgs.
        /// </summary>
        private void OnRetrieveCompleted(bool success, string exception)
        {
            if (RetrieveCompleted != null)
            {
                RetrieveCompleted(this, new PowerPackRegistrationEventArgs(success, exception));
            }
        }

        private void OnSubmitCompleted(bool success, string exception)
        {
            if (SubmitCompleted != null)
            {
                SubmitCompleted(this, new PowerPackRegistrationEventArgs(success, exception));
            }
        }

        private void OnUnsubscribeCompleted(bool success, string exception)
        {
            if (UnsubscribeCompleted != null)
            {
                UnsubscribeCompleted(this, new PowerPackRegistrationEventArgs(success, exception));
            }
        }

        private void OnCheckInCompleted(bool success, string exception)
        {
            if (CheckInCompleted != null)
            {
                CheckInCompleted(this, new PowerPackRegistrationEventArgs(success, exception));
            }
        }

        private void OnSaveKeyCompleted(bool success, string exception)
        {
            if (SaveKeyCompleted != null)
            {
                SaveKeyCompleted(this, new PowerPackRegistrationEventArgs(success, exception));
            }
        }

        /// <summary>
        /// Routes both successes and failures despite the name. "checkin", "submit" and
        /// "unsubscribe" map to their completion events, and any other action, including null,
        /// raises nothing.
        /// </summary>
        private void OnError(string action, bool success, string exception)
        {
            switch (action)
            {
                case ActionCheckIn:
                    OnCheckInCompleted(success, exception);
                    break;
                case "submit":
                    OnSubmitCompleted(success, exception);
                    break;
                case "unsubscribe":
                    OnUnsubscribeCompleted(success, exception);
                    break;
                default:
                    break;
            }
        }

        #endregion register events

        #region Methods

        /// <summary>
        /// Sets busy and a progress message, then starts the asynchronous call. The outcome arrives
        /// only in RegistrationClient_RetrieveCompleted.
        /// </summary>
        public void Retrieve()
        {
            IsBusy = true;
            _iRegistration.RegistrationMessage("Retrieving registration...");
            _registrationClient.RetrieveAsync(_registrationOperationId);
        }

        /// <summary>
        /// Nothing is sent unless validation passes. Buying from an Unregistered or Trial record
        /// first shows the EULA text held on the current record and defers sending until the window
        /// closes. Every other combination sends immediately.
        /// </summary>
        public void Submit()
        {
            if (IsValidRegistration())
            {
                if (ShowSubmitOption && ActionIsBuy)
                {
                    EulaWindow eula = new EulaWindow();
                    eula.txtEula.Text = _registrationData.Eula;
                    eula.Closed += new EventHandler(eula_Closed);
                    eula.Show();
                }
                else
                {
                    SubmitProceedFromEula();
                }
            }
        }

        /// <summary>
        /// DialogResult is nullable. Only an explicit true continues the submission, so a cancelled
        /// or dismissed window sends nothing and leaves IsBusy unchanged.
        /// </summary>
        void eula_Closed(object sender, EventArgs e)
        {
            var eula = (EulaWindow)sender;
            if (eula.DialogResult != null && eula.DialogResult.Value)
            {
                SubmitProceedFromEula();
            }
        }

        /// <summary>
        /// IsBusy and the progress text are set before the record is stamped with "submit" and
        /// saved.
        /// </summary>
        private void SubmitProceedFromEula()
        {
            IsBusy = true;
             _iRegistration.RegistrationMessage("Submitting Registration...");
            SetRegistrationData("submit");
            _registrationClient.SaveAsync(_registrationOperationId, _registrationData);
        }

        /// <summary>
        /// Saves without running IsValidRegistration. The save reply raises UnsubscribeCompleted.
        /// </summary>
        public void Unsubscribe()
        {
            IsBusy = true;
            _iRegistration.RegistrationMessage("Unsubscribing...");
            SetRegistrationData("unsubscribe");
            _registrationClient.SaveAsync(_registrationOperationId, _registrationData);
        }

        /// <summary>
        /// Sets the status to Subscribed locally before stamping, so SetRegistrationData skips
        /// psg_orgname. This path does not set IsBusy, although the save handler clears it.
        /// </summary>
        public void CheckIn()
        {
            _iRegistration.RegistrationMessage("Checking in...");
            _registrationData.Status = RegistrationStatus.Subscribed;
            SetRegistrationData(ActionCheckIn);
            _registrationClient.SaveAsync(_registrationOperationId, _registrationData);
        }

        // Add all validation code here.
        private bool IsValidRegistration()
        {
            #region First name

            if (_errors.ContainsKey("FirstName"))
                _errors.Remove("FirstName");
            // IsNullOrWhiteSpace treats null, empty and blank text the same. For example, a
            // FirstName of "   " gets the "Please enter First Name" message.
            if (string.IsNullOrWhiteSpace(FirstName))
                AddPropertyError("FirstName", "Please enter First Name");

            #endregion First name

            #region Last name

            if (_errors.ContainsKey("LastName"))
                _errors.Remove("LastName");
            if (string.IsNullOrWhiteSpace(LastName))
                AddPropertyError("LastName", "Please enter Last Name");

            #endregion Last name

            #region Company

            if (_errors.ContainsKey("Company"))
                _errors.Remove("Company");
            if (string.IsNullOrWhiteSpace(Company))
                AddPropertyError("Company", "Please enter Company name");

            #endregion Company

            #region Main Phone

            if (_errors.ContainsKey("MainPhone"))
                _errors.Remove("MainPhone");
            if (string.IsNullOrWhiteSpace(MainPhone))
                AddPropertyError("MainPhone","Please enter telephone.");

            #endregion Main Phone

            #region email Address

            if (_errors.ContainsKey("EmailAddress1"))
                _errors.Remove("EmailAddress1");
            if (string.IsNullOrWhiteSpace(EmailAddress1))
                AddPropertyError("EmailAddress1", "Please enter Email Address");

            #endregion email Address

            #region Address1

            if (_errors.ContainsKey("AddressLine1"))
                _errors.Remove("AddressLine1");
            if (string.IsNullOrWhiteSpace(AddressLine1))
                AddPropertyError("AddressLine1", "Please enter street address");

            #endregion Address1

            #region City

            if (_errors.ContainsKey("City"))
                _errors.Remove("City");
            if (string.IsNullOrWhiteSpace(City))
                AddPropertyError("City", "Please enter city name");

            #endregion City

            #region State/Province

            if (_errors.ContainsKey("StateOrProvince"))
                _errors.Remove("StateOrProvince");
            if (string.IsNullOrWhiteSpace(StateOrProvince))
                AddPropertyError("StateOrProvince", "Please enter state or province");

            #endregion State/Province

            #region Zip/PostalCode

            if (_errors.ContainsKey("PostalCode"))
                _errors.Remove("PostalCode");
            if (string.IsNullOrWhiteSpace(PostalCode))
                AddPropertyError("PostalCode", "Please enter postal code");

            #endregion Zip/PostalCode

            #region Country

            if (_errors.ContainsKey("Country"))
                _errors.Remove("Country");
            if (string.IsNullOrWhiteSpace(Country))
                AddPropertyError("Country", "Please enter county");

            #endregion Country
            
            #region CCName
            // This run of removals clears every card field up front. The checks below then re-add
            // only what is still missing while buying.
            if (_errors.ContainsKey("CCName"))
            {
                _errors.Remove("CCName");
            }

            #endregion CCName

            #region CCNumber
            if (_errors.ContainsKey("CCNumber"))
            {
                _errors.Remove("CCNumber");
            }

            #endregion CCNumber

            #region CCYear
            if (_errors.ContainsKey("CCYear"))
            {
                _errors.Remove("CCYear");
            }

            #endregion CCYear

            #region CCV
            if (_errors.ContainsKey("CCV"))
            {
                _errors.Remove("CCV");
            }

            #endregion CCV

            #region CCType
            if (_errors.ContainsKey("CCType"))
            {
                _errors.Remove("CCType");
            }

            #endregion CCType

            #region CCMonth
            if (_errors.ContainsKey("CCMonth"))
            {
                _errors.Remove("CCMonth");
            }

            #endregion CCMonth

            #region CC Addd1

            if (_errors.ContainsKey("CCAddressLine1"))
                _errors.Remove("CCAddressLine1");

            #endregion

            #region CC City

            if (_errors.ContainsKey("CCCity"))
                _errors.Remove("CCCity");

            #endregion

            #region CCState

            if (_errors.ContainsKey("CCStateOrProvince"))
                _errors.Remove("CCStateOrProvince");

            #endregion

            #region CC Zip

            if (_errors.ContainsKey("CCPostalCode"))
                _errors.Remove("CCPostalCode");

            #endregion

            #region CC Country

            if (_errors.ContainsKey("CCCountry"))
                _errors.Remove("CCCountry");

            #endregion

            #region Check CC fields if buy

            // Card details are required only for a paid registration. Year, month and type are
            // nullable ints, so they are tested with HasValue rather than for blank text.
            if (ActionIsBuy)
            {
                //CCName
                if (string.IsNullOrWhiteSpace(CCName))
                    AddPropertyError("CCName", "Please enter credit card name");
                
                //CCNumber
                if (string.IsNullOrWhiteSpace(CCNumber))
                       AddPropertyError("CCNumber", "Please enter credit card number");
            
                //CCYear
                if (!CCYear.HasValue)
                    AddPropertyError("CCYear", "Please Select credit card expiration year");
                
                //CCV
                if (string.IsNullOrWhiteSpace(CCV))
                    AddPropertyError("CCV", "Please enter credit card CVV2/CVC2/CIV2 security code");
                
                //CCType
                if (!CCType.HasValue)
                    AddPropertyError("CCType", "Please Select credit card type");
                
                //CCMonth
                if (!CCMonth.HasValue)
                    AddPropertyError("CCMonth", "Please Select credit card expiration month");
         
                //CC Addd1
                if (string.IsNullOrWhiteSpace(CCAddressLine1))
                    AddPropertyError("CCAddressLine1", "Please enter credit card billing street address");

                //CC City
                if (string.IsNullOrWhiteSpace(CCCity))
                    AddPropertyError("CCCity", "Please enter credit card billing city");

                //CCState
                if (string.IsNullOrWhiteSpace(CCStateOrProvince))
                    AddPropertyError("CCStateOrProvince", "Please enter credit card  billing state/province");

                //CC Zip
                if (string.IsNullOrWhiteSpace(CCPostalCode))
                    AddPropertyError("CCPostalCode", "Please enter credit card billing postal code");

                //CC Country
                if (string.IsNullOrWhiteSpace(CCCountry))
                    AddPropertyError("CCCountry", "Please enter credit card billing country");            

            }
            #endregion

            #region Raise errors changed all at once

            // Notifies every account and card property, including those without errors, so
            // bindings drop messages that the removals above cleared.
            RaiseErrorsChanged("FirstName");
            RaiseErrorsChanged("LastName");
            RaiseErrorsChanged("Company");
            RaiseErrorsChanged("MainPhone");
            RaiseErrorsChanged("EmailAddress1");
            RaiseErrorsChanged("AddressLine1");
            RaiseErrorsChanged("City");
            RaiseErrorsChanged("StateOrProvince");
            RaiseErrorsChanged("PostalCode");
            RaiseErrorsChanged("Country");
            RaiseErrorsChanged("CCName");
            RaiseErrorsChanged("CCNumber");
            RaiseErrorsChanged("CCType");
            RaiseErrorsChanged("CCYear");
            RaiseErrorsChanged("CCMonth");
            RaiseErrorsChanged("CCV");
            RaiseErrorsChanged("CCAddressLine1");
            RaiseErrorsChanged("CCCity");
            RaiseErrorsChanged("CCStateOrProvince");
            RaiseErrorsChanged("CCPostalCode");
            RaiseErrorsChanged("CCCountry");
            
            #endregion Raise errors changed all at once

            #region Additional checks if RF required

            // The portal fields are cleared, rechecked and notified only while the flag is set, so
            // their keys are untouched when it is false.
            if (_crmLoginRequired)
            {
                if (_errors.ContainsKey("RFUid"))
                    _errors.Remove("RFUid");
                if (string.IsNullOrWhiteSpace(RFUid))
                    AddPropertyError("RFUid", "Please enter a user ID in the Sample Support Portal");

                if (_errors.ContainsKey("RFPwd"))
                    _errors.Remove("RFPwd");
                if (string.IsNullOrWhiteSpace(RFPwd))
                    AddPropertyError("RFPwd", "Please enter a password in the Sample Support Portal");

                RaiseErrorsChanged("RFUid");
                RaiseErrorsChanged("RFPwd");
            }
            #endregion

            RaisePropertyChanged("Trial");
            // HasErrors counts every remaining key, including any portal errors.
            return !HasErrors;
        }

        /// <summary>
        /// Creates the list on first use and appends to it, so one property can hold several
        /// messages.
        /// </summary>
        private void AddPropertyError(string property, string error)
        {
            if (!_errors.ContainsKey(property))
            {
                _errors[property] = new List<string>();
            }
            _errors[property].Add(error);
        }

        /// <summary>
        /// On failure, combines the exception text with the message parsed from the service's JSON
        /// result. It sends that to the host under an "Error saving key - " prefix and raises
        /// SaveKeyCompleted. On success, it reports an empty message both ways.
        /// </summary>
        private void OnSaveKeyResponse(string result, bool success, string exception)
        {
            _iRegistration.RegistrationMessage("");

            if (!success)
            {
                string errorMessage = TranslateErrorResult(result);

                // Communicate failure message
                _iRegistration.RegistrationResponse(false, "Error saving key - " + exception + "\r\n" + errorMessage);

                // Raise Completed event with details
                OnSaveKeyCompleted(false, exception + "\r\n" + errorMessage);
            }
            else
            {
                _iRegistration.RegistrationResponse(true, "");

                // Raise Completed event with details
                OnSaveKeyCompleted(true, "");
            }
        }

        /// <summary>
        /// Must run before every SaveAsync. It stamps the action that OnError routes on, sets Param
        /// to "paid" or "trial", writes a freshly encrypted psg_key, and adds the organisation name
        /// only for an Unregistered record.
        /// </summary>
        private void SetRegistrationData(string action)
        {
            _registrationData.Action = action;
            // For example, ActionIsBuy true gives Param "paid", and false gives "trial", whatever
            // ActionIsTry holds.
            string modeValue; if (_actionIsBuy) { modeValue = "paid"; } else { modeValue = "trial"; }
            _registrationData.Param = modeValue;
            SetValue("psg_key", GetEncryptedKey());
            if (_registrationData.Status == RegistrationStatus.Unregistered)
            {
                SetValue("psg_orgname", _eCrmOrg.Name);
            }
        }

        private string GetEncryptedKey()
        {
            // Builds a public RSA key from the EncodingKey modulus and exponent values.
            RsaKeyParameters publicKey = new RsaKeyParameters(false, new BigInteger(EncodingKey.N), new BigInteger(EncodingKey.E));

            // The plaintext is the organisation's user count written as UTF-8 decimal text. For
            // example, 25 becomes the two bytes of "25".
            byte[] registrationKeyBytes = System.Text.Encoding.UTF8.GetBytes(_eCrmOrg.NumberOfUsers.ToString());

            // RsaEngine is BouncyCastle's unpadded RSA, so each input block is encrypted directly
            // against the modulus.
            IAsymmetricBlockCipher cipher = new RsaEngine();
            cipher.Init(true, publicKey);

            int blocksize = cipher.GetInputBlockSize();

            List<byte> buffer = new List<byte>();
            // For a short plaintext such as the two bytes of "25", the loop runs once: i is 0 and
            // the length is Math.Min(blocksize, 2) = 2, giving one encrypted block.
            for (int i = 0; i < registrationKeyBytes.Length; i += blocksize)
            {
                buffer.AddRange(cipher.ProcessBlock(registrationKeyBytes, i, Math.Min(blocksize, registrationKeyBytes.Length - (i * blocksize))));
            }

            // The encrypted bytes are sent as Base64 text in the psg_key attribute.
            return System.Convert.ToBase64String(buffer.ToArray());
        }

        private void RetrieveKey()
        {
        }
           
        /// <summary>
        /// Joins the outer message, the inner message plus a line break, and the stack trace, with
        /// no separator after the outer message. For example, outer "A" and inner "B" give "AB"
        /// followed by a line break and the trace.
        /// </summary>
        private string TranslateException(Exception ex)
        {
            string exceptionString = ex.Message;
            if (ex.InnerException != null)
            {
                exceptionString += (ex.InnerException.Message + "\r\n");
            }
            exceptionString += ex.StackTrace;

            return exceptionString;
        }

        /// <summary>
        /// Expects JSON shaped as output, then payment, then error_message, and returns that
        /// string. A null at any level leaves an empty string. Any exception while parsing or
        /// casting returns a generic support message with the raw result appended.
        /// </summary>
        private string TranslateErrorResult(string result)
        {
            string errorMessage = "";
            try
            {
                JsonObject resultObject = (JsonObject)JsonValue.Parse(result);
                resultObject = (JsonObject)resultObject["output"];
                if (resultObject != null)
                {
                    JsonValue errorValue;
                    resultObject = (JsonObject)resultObject["payment"];
                    if (resultObject != null)
                    {
                        errorValue = resultObject["error_message"];
                        if (errorValue != null)
                        {
                            errorMessage = (string)errorValue;
                        }
                    }
                }
            }
            catch
            {
                errorMessage = "Unhandled error message received. Please contact through product support.\r\n" + result;
            }
            return errorMessage;
        }

        #region Get/Set Values

        /// <summary>
        /// A missing key reads as null, which lets the typed getters fall back to null through
        /// their `as` casts.
        /// </summary>
        private object GetValue(string key)
        {
            return _registrationData.Attributes.ContainsKey(key) ? _registrationData.Attributes[key] : null;
        }

        /// <summary>
        /// Adds the key or overwrites it. A null value is stored as an entry, so ContainsKey stays
        /// true for it.
        /// </summary>
        private void SetValue(string key, object value)
        {
            if (_registrationData.Attributes.ContainsKey(key))
            {
                _registrationData.Attributes[key] = value;
            }
            else
            {
                _registrationData.Attributes.Add(key, value);
            }
        }

        #endregion Get/Set Values

        #endregion Methods
    }
}
