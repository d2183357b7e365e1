/*
 * Backs a settings screen that keeps a list of name/value setup rows stored as records in the
 * "setup_" entity set, alongside a PowerPackRegistration that tracks subscription state. The
 * constructor wires the registration's events and then starts an asynchronous query that fills
 * SetupProperties through a callback. Adding, saving and deleting rows use synchronous
 * CrmODataService calls that return a script object carrying result, errorDetail and success. Each
 * time a registration submit completes, the web-traffic code is queried again, and copyScript puts
 * that code on the clipboard. Errors from every path end in the showError overloads, which show a
 * message box on the UI dispatcher and clear IsBusy.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using TelriNia.Xrm.PowerPack.Service;
using System.ComponentModel;
using System.Collections.Generic;
using System.Json;
using System.Collections.ObjectModel;
using System.Text;
using System.Windows.Browser;

namespace TelriNia.Xrm.PowerPack.PowerWebTrafficConfiguration
{
    public partial class PowerWebTrafficConfigurationViewModel : INotifyPropertyChanged, IRegistration
    {

        /// <summary>
        /// Entity set name used for every create, update, delete and query of setup rows; ConfigKey
        /// repeats the same literal on its own, so the two must be changed together.
        /// </summary>
        private const string setuptable = "setup_";

        #region "Properties"

        /// <summary>
        /// Holds the latest text passed in through RegistrationMessage and notifies bindings on
        /// every assignment.
        /// </summary>
        private string progress = "";
        public string Progress
        {
            get { return progress; }
            set { progress = value; RaisePropertyChanged("Progress"); }
        }
                
        /// <summary>
        /// Assigned once in the constructor and never replaced, so the getters below dereference it
        /// without a null check.
        /// </summary>
        PowerPackRegistration registration;
        public PowerPackRegistration Registration
        {
            get
            {
                return this.registration;
            }
        }

        public bool ShowPaymentSection
        {
            get
            {
                // The payment section is hidden for subscribed or trial registrations, unless the
                // pending action is a buy, which always shows it.
                return !(this.registration.Status == Service.RegistrationStatus.Subscribed || this.registration.Trial) || this.registration.ActionIsBuy;
            }
        }

        /// <summary>
        /// Concatenates the enum name, so a Status of RegistrationStatus.Subscribed reads "Status:
        /// Subscribed".
        /// </summary>
        public string Status
        {
            get { return "Status: "+this.registration.Status; }
        }

        private bool _isBusy;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is busy.
        /// </summary>
        /// <value><c>true</c> if this instance is busy; otherwise, <c>false</c>.</value>
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                RaisePropertyChanged("IsBusy");
            }
        }

        private ObservableCollection<PropertyItem> _setupProperties;
        public ObservableCollection<PropertyItem> SetupProperties
        {
            get { return _setupProperties; }
            set { _setupProperties = value; RaisePropertyChanged("SetupProperties"); }
        }

        /// <summary>
        /// The setter raises no change notification; removeLine reads this backing field to decide
        /// which row to delete.
        /// </summary>
        private PropertyItem selectedProperty = null;
        public PropertyItem SelectedProperty {

            get { return selectedProperty; }
            set { selectedProperty = value; }
        }

        /// <summary>
        /// Has no change notification; copyScript refuses to copy while this is null or empty.
        /// </summary>
        private string webTrafficCode;
        public string WebTrafficCode
        {
            get { return webTrafficCode; }
            set { webTrafficCode = value; }
        }

        #endregion

        /// <summary>
        /// SetupProperties is created before RetrieveSetup runs so that the query's callback has a
        /// collection to fill, and both handlers are attached before any registration call can
        /// raise them.
        /// </summary>
        public PowerWebTrafficConfigurationViewModel()
        {
            Progress = "";
            SetupProperties = new ObservableCollection<PropertyItem>();
            IsBusy = false;

            // The registration receives this view model, which supplies the IRegistration members
            // defined further down.
            this.registration = new PowerPackRegistration(this);
            this.registration.CrmLoginRequired = true;

            this.registration.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(Registration_PropertyChanged);
            // Every completed submit re-queries the web-traffic code through the two-argument
            // overload.
            this.registration.SubmitCompleted += new EventHandler<PowerPackRegistrationEventArgs>(this.RetrieveWebTrafficCodeEvent);

            this.RetrieveSetup();
                      
        }



        /// <summary>
        /// An empty property name is the INotifyPropertyChanged signal that every property changed,
        /// so it also refreshes the payment section.
        /// </summary>
        void Registration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ShowPayment" || e.PropertyName == "")
            {
                this.RaisePropertyChanged("ShowPaymentSection");
            }
        }

        #region Set-Up Property Items


        /// <summary>
        /// Creates three records one after another; AddPropertyItem reports a service failure
        /// instead of throwing, so a failure on one row still lets the next rows be attempted.
        /// </summary>
        private void addGoogleAnalyticsDefaultProperties() {
            this.AddPropertyItem("siteVariableTrail", "true");
            this.AddPropertyItem("Key", "false");
            this.AddPropertyItem("cookieLimit", "");
        }

        /// <summary>
        /// Creates the record on the server first and adds it to SetupProperties only on success,
        /// using the server-issued POId so that later updates and deletes target the same record.
        /// </summary>
        private void AddPropertyItem(string propertyname, string propertyValue) {

            ScriptObject scriptSync = null;

            JsonObject json = new JsonObject();
            // The property name is stored as-is in POName.
            json["POName"] = propertyname;
            json["POValue"] = propertyValue;

            String request = json.ToString();
            // The returned script object is expected to expose result, errorDetail and success;
            // the casts below throw if any of them has another type.
            scriptSync = CrmODataService.CreateSync(setuptable, request);

            String strResult = (string)scriptSync.GetProperty("result");
            String strErrorDetail = (string)scriptSync.GetProperty("errorDetail");
            Boolean bSuccess = (Boolean)scriptSync.GetProperty("success");

            if (!bSuccess)
            {
                showError(strResult, strErrorDetail);
            }
            else
            {
                // The response is read in the verbose OData shape with a "d" wrapper; a POId that
                // is not a valid GUID string makes the Guid constructor throw FormatException to
                // the caller.
                JsonValue jsonresult = JsonValue.Parse(strResult);

                Guid propertyId = new Guid((string)jsonresult["d"]["POId"]);

                SetupProperties.Add(new PropertyItem { Id = propertyId, Name = propertyname, Value = propertyValue });
            }
        }

        /// <summary>
        /// Deletes by Id only; a failure is reported through showError but not thrown, so
        /// removeLine goes on to drop the row from the local collection either way.
        /// </summary>
        private void RemoveSetupProperties(PropertyItem selectedPropertyItem) {
            JsonObject json = new JsonObject();
            json["POValue"] = selectedPropertyItem.Value;

            String request = json.ToString();
            ScriptObject scriptSync = CrmODataService.DeleteSync(selectedPropertyItem.Id.ToString(), setuptable);

            String strResult = (string)scriptSync.GetProperty("result");
            String strErrorDetail = (string)scriptSync.GetProperty("errorDetail");
            Boolean bSuccess = (Boolean)scriptSync.GetProperty("success");

            if (!bSuccess)
            {
                this.showError(strResult, strErrorDetail);
            }

        }


        #endregion

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region IRegistration Members

        /// <summary>
        /// The same literal appears inside the query strings of both RetrieveWebTrafficCodeEvent
        /// overloads.
        /// </summary>
        public string PowerPackCode
        {
            get { return "powerwebtraffic"; }
        }

        /// <summary>
        /// Builds a new descriptor on each read that maps the setup_ entity to its primary key
        /// POId, its name column POName and its value column POValue.
        /// </summary>
        public ConfigurationEntity ConfigKey
        {
            get
            {
                ConfigurationEntity ce = new ConfigurationEntity();
                ce.EntityName = "setup_";
                ce.PrimaryKey = "POId";
                ce.POName = "POName";
                ce.PONameValue = "name";
                ce.POValue = "POValue";
                ce.POValueValue = "";

                return ce;
            }
        }

        public void RegistrationMessage(string message)
        {
            Progress = message;
        }

        /// <summary>
        /// Raising an empty name refreshes every binding on this view model, including Status and
        /// ShowPaymentSection, before any failure message is shown.
        /// </summary>
        public void RegistrationResponse(bool success, string message)
        {
            RaisePropertyChanged("");
            if (!success)
            {
                MessageBox.Show(message);
            }
        }

        #endregion

        #region "Public Methods"

        public void RetrieveRegistration()
        {
            this.registration.Retrieve();
        }

        /// <summary>
        /// Only exceptions thrown synchronously by Submit are caught here; the exception text
        /// follows "Could not complete registration" with no separator.
        /// </summary>
        public void Submit()
        {
            try
            {
                this.registration.Submit();                
            }
            catch (Exception ex)
            {
                MessageBoxResult a = MessageBox.Show("Could not complete registration" + ex, "Web Traffic Configuration", MessageBoxButton.OK);
            }
        }

        public void Unsubscribe()
        {
            this.registration.Unsubscribe();
        }


        #endregion

        /// <summary>
        /// Sends the same query as the event-handler overload below, for callers that have no
        /// sender or event arguments.
        /// </summary>
        public void RetrieveWebTrafficCodeEvent()
        {



            try
            {
                // IsBusy stays true after this method returns, because the query is asynchronous;
                // showError clears it when something fails.
                IsBusy = true;

                // Selects WebTrafficPackName records whose POCode equals the PowerPackCode
                // literal.
                string restQuery = "WebTrafficPackName?POCode=powerwebtraffic";

                CrmODataService.RestQueryCallback responseDelegate = new CrmODataService.RestQueryCallback(this.RetrieveWebTrafficCodeCallback);

                CrmODataService.RetrieveMultiple(restQuery, responseDelegate);
            }
            catch (Exception ex)
            {
                showError(ex);
            }

        }

        public void RetrieveWebTrafficCodeEvent(object sender, EventArgs e)
        {

            try
            {
                IsBusy = true;

                string restQuery = "WebTrafficPackName?POCode=powerwebtraffic";

                CrmODataService.RestQueryCallback responseDelegate = new CrmODataService.RestQueryCallback(this.RetrieveWebTrafficCodeCallback);

                CrmODataService.RetrieveMultiple(restQuery, responseDelegate);
            }
            catch (Exception ex)
            {
                showError(ex);
            }
            
        }

        /// <summary>
        /// Loads every setup row whose POName is not empty and passes the result to
        /// RetrieveSetupCallback.
        /// </summary>
        public void RetrieveSetup()
        {
            try
            {
                IsBusy = true;

                // URL-encoded form of "$filter=POName ne ''", where %20 is a space and %27 is a
                // single quote.
                string restQuery = setuptable + "?$filter=POName%20ne%20%27%27";

                CrmODataService.RestQueryCallback responseDelegate = new CrmODataService.RestQueryCallback(this.RetrieveSetupCallback);

                CrmODataService.RetrieveMultiple(restQuery, responseDelegate);
            }
            catch (Exception ex)
            {
                showError(ex);
            }
        }



        /// <summary>
        /// Runs one synchronous update per row in collection order. A service failure on one row is
        /// shown and the loop continues, while a thrown exception stops the remaining rows and
        /// skips resetting IsBusy here.
        /// </summary>
        public void SaveSetup()
        {
            try
            {
                IsBusy = true;

                foreach (PropertyItem propertyItem in this.SetupProperties)
                {
                    UpdateProperty(propertyItem);
                }

                IsBusy = false;
            }
            catch (Exception ex)
            {
                showError(ex);
            }
        }

        /// <summary>
        /// Adds a row named "Key" with an empty value, and removeLine refuses to delete any row
        /// with that exact name.
        /// </summary>
        public void addLine()
        {
            try
            {
                IsBusy = true;

                this.AddPropertyItem("Key", "");

                IsBusy = false;
            }
            catch (Exception ex)
            {
                showError(ex);
            }
        }

        public void removeLine()
        {
            try
            {
                IsBusy = true;

                if (this.selectedProperty != null)
                {


                    // The comparison is exact and case-sensitive, so a row named "key" can be
                    // deleted.
                    if (this.selectedProperty.Name == "Key")
                    {
                        MessageBox.Show("The Key field is required", "Web Traffic Configuration", MessageBoxButton.OK);
                    }
                    else
                    {
                        // The server delete runs before the local removal, and the local removal
                        // happens whatever the delete returned.
                        RemoveSetupProperties(this.selectedProperty);

                        this.SetupProperties.Remove(this.selectedProperty);
                    }
                }
                else
                {
                    MessageBox.Show("Must select a line to delete", "Web Traffic Configuration", MessageBoxButton.OK);
                }

                // Any error message from above is queued on the dispatcher, so its own IsBusy
                // reset runs after this line.
                IsBusy = false;
            }
            catch (Exception ex)
            {
                showError(ex);
            }
        }

        public void copyScript ()
        {
            if (!string.IsNullOrEmpty(this.webTrafficCode))
                Clipboard.SetText(this.webTrafficCode);
            else
            {
                MessageBox.Show("Please update the configuration and try again");
            }
        }
        #region "Private Methods"

        /// <summary>
        /// Sends an update only when Value differs from OValue, and on success copies Value into
        /// OValue. For example, OValue "true" and Value "false" send one update, after which both
        /// hold "false" and the next SaveSetup skips the row. A null Value throws
        /// NullReferenceException, which SaveSetup catches.
        /// </summary>
        void UpdateProperty(PropertyItem propertyItem) { 
        
            if(!propertyItem.Value.Equals(propertyItem.OValue)) {


                JsonObject json = new JsonObject();
                json["POValue"] = propertyItem.Value;

                String request = json.ToString();
                ScriptObject scriptSync = CrmODataService.UpdateSync(propertyItem.Id.ToString(), setuptable, request);


                String strResult = (string)scriptSync.GetProperty("result");
                String strErrorDetail = (string)scriptSync.GetProperty("errorDetail");
                Boolean bSuccess = (Boolean)scriptSync.GetProperty("success");

                if (!bSuccess)
                {
                    this.showError(strResult, strErrorDetail);
                }
                else {
                    propertyItem.OValue = propertyItem.Value;
                
                }
            
            }        
        }

        /// <summary>
        /// Flattens an OData JSON value into a string: an array becomes "true" whatever it holds, a
        /// number uses its JSON text, strings and booleans are cast, wrapped objects are unwrapped
        /// recursively, and null or any other case gives "".
        /// </summary>
        string retrieveValue(JsonValue value)
        {
            string returnValue = "";

            if (value != null)
            {
                switch (value.JsonType)
                {
                    case JsonType.Array:
                        returnValue = "true";
                        break;
                    case JsonType.Number:
                         returnValue = value.ToString();
                        break;
                    case JsonType.String:
                    case JsonType.Boolean:
                        returnValue = (string)value;
                        break;
                    case JsonType.Object:
                        // Attribute wrappers keep their payload under a lowercase "value" key and
                        // money wrappers under "Value". For example, an OAttribute object whose
                        // "value" is "abc" returns "abc", and an object of any other type returns
                        // "".
                        if (((string)value["__metadata"]["type"]) == "Microsoft.Data.OData.OAttribute")
                        {
                            returnValue = retrieveValue(value["value"]);
                        }
                        else if (((string)value["__metadata"]["type"]) == "Microsoft.Data.OData.OMoney")
                        {
                            returnValue = retrieveValue(value["Value"]);
                        }
                        break;
                }

            }

            return returnValue;
        }

        /// <summary>
        /// Starts from errorDetail and appends error.errorDetail.value from the JSON in strResult.
        /// For example, detail "Bad Request" with {"error":{"errorDetail":{"value":"x"}}} yields
        /// "Bad Request\nx". If parsing or any cast fails, the raw strResult is appended instead.
        /// </summary>
        private void showError(string strResult, string strErrorDetail)
        {
            string Message = strErrorDetail;
            try
            {
                JsonObject error = (JsonObject)JsonValue.Parse(strResult);
                error = (JsonObject)error["error"];
                if (error != null)
                {
                    error = (JsonObject)error["errorDetail"];
                    if (error != null)
                    {
                        JsonValue errorValue = error["value"];
                        if (errorValue != null)
                        {
                            Message = Message + "\n" + (string)errorValue;
                        }
                    }
                }

            }
            catch {
                Message = Message + "\n" + strResult;
            }


            showError(Message);

            

        }

        /// <summary>
        /// Walks the InnerException chain, adding each message and stack trace; every entry after
        /// the first is preceded by an "Inner Exception:" line, so one inner exception gives outer
        /// message, outer trace, the marker, inner message and inner trace.
        /// </summary>
        private void showError(Exception ex)
        {
            string strMessage = "";
            StringBuilder errorMessages = new StringBuilder();

            do
            {
                errorMessages.Append(strMessage);
                errorMessages.AppendLine(ex.Message);
                errorMessages.AppendLine(ex.StackTrace);
                strMessage = "Inner Exception:\r\n";
            }
            while (null != (ex = ex.InnerException));

            this.showError(errorMessages.ToString());

            
        }

        /// <summary>
        /// Queues the message box and the IsBusy reset on the UI dispatcher, so it can be called
        /// from asynchronous service callbacks; the box appears only after the calling code has
        /// returned.
        /// </summary>
        private void showError(string Message)
        {
            Action errorMessage = delegate
            {
                this.IsBusy = false;
                MessageBox.Show(Message, "Web Traffic Configuration", MessageBoxButton.OK);
            };

            Deployment.Current.Dispatcher.BeginInvoke(errorMessage);
        }
        #endregion


    }
}
