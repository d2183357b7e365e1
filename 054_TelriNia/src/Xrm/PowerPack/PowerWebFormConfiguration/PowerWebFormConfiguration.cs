namespace TelriNia.Xrm.PowerPack.PowerWebFormConfiguration
{
	using System.ComponentModel;
	using System.Collections.ObjectModel;
	using System.Json;
	using System.Windows;
	using System;
	using System.Windows.Browser;
	using System.Windows.Threading;
	using System.Text;
	using TelriNia.Xrm.PowerPack;
	using System.Windows.Controls;
	using TelriNia.Xrm.PowerPack.Service;
	using TelriNia.Xrm.PowerPack.PowerWebFormConfiguration.Models;
	
	
	
	public partial class UpgradeDialogWindow : ChildWindow
	{
		
		public UpgradeDialogWindow()
		{
			this.InitializeComponent();
		}
		
		void OKButton_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
		}
		
		void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
		}
	}
}
namespace TelriNia.Xrm.PowerPack.PowerWebFormConfiguration
{
	using System.ComponentModel;
	using System.Collections.ObjectModel;
	using System.Json;
	using System.Windows;
	using System;
	using System.Windows.Browser;
	using System.Windows.Threading;
	using System.Text;
	using TelriNia.Xrm.PowerPack;
	using System.Windows.Controls;
	using TelriNia.Xrm.PowerPack.Service;
	using TelriNia.Xrm.PowerPack.PowerWebFormConfiguration.Models;
	
	///
	/// <summary>Main class for PowerWebFormConfiguration
	/// </summary>
	///
	public partial class PowerWebFormConfigurationViewModel : INotifyPropertyChanged, IRegistration
	{
		
		// Used to produce easily keyed JSON names for configuration
		private const string PFX_SETUP = @"setup_";
		
		// registration object
		private PowerPackRegistration powerPackRegistration;
		
		// required by INotifyPropertyChanged
		public event PropertyChangedEventHandler PropertyChanged;
		
		// progress of whatever task is given at time
		private string progress = "";
		
		// tracks data about setup properties
		private ObservableCollection<PropertyItem> setupProperties = new ObservableCollection<PropertyItem>();
		
		// tracks whether application is busy or not
		private bool isBusy = false;
		
		///
		/// <summary>Main constructor
		/// </summary>
		///
		public PowerWebFormConfigurationViewModel()
		{
			// The registration object is built first because ShowPaymentSection and Status read
			// it, and they may be bound before any data arrives.
			this.powerPackRegistration = new PowerPackRegistration(this);
			this.powerPackRegistration.CrmLoginRequired = true;
			this.powerPackRegistration.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(this.powerPackRegistration_PropertyChanged);
			this.powerPackRegistration.RetrieveCompleted += new System.EventHandler<PowerPackRegistrationEventArgs>(this._powerPackRegistration_RetrieveCompleted);
			
			// Setup
			this.RetrieveSetup();
		}
		
		///
		/// <summary>Holds progress message for display to user
		/// </summary>
		///
		public string Progress
		{
			get
			{
				return this.progress;
			}
			set
			{
				this.progress = value;
				this.RaisePropertyChanged("Progress");
			}
		}
		
		///
		/// <summary>Exposes the registration object
		/// </summary>
		///
		public PowerPackRegistration Registration
		{
			get
			{
				return this.powerPackRegistration;
			}
		}
		
		///
		/// <summary>Property for showing or hiding the payment section of the registration
		/// </summary>
		///
		public bool ShowPaymentSection
		{
			get
			{
				// The payment section is hidden only when the status is registered or on trial,
				// and the user has not picked the buy action. ActionIsBuy forces it visible again.
				return (!((this.powerPackRegistration.Status == RegistrationStatus.Subscribed) || this.powerPackRegistration.Trial) || this.powerPackRegistration.ActionIsBuy);
			}
		}
		
		///
		/// <summary>Basic formatting of text to match other PowerPacks on CRM screen
		/// </summary>
		///
		public string Status
		{
			get
			{
				return ("Status: " + this.powerPackRegistration.Status);
			}
		}
		
		///
		/// <summary>Determines whether application is busy or not
		/// </summary>
		///
		public bool IsBusy
		{
			get
			{
				return this.isBusy;
			}
			set
			{
				this.isBusy = value;
				this.RaisePropertyChanged("IsBusy");
			}
		}
		
		///
		/// <summary>Setup type properties
		/// </summary>
		///
		public ObservableCollection<PropertyItem> SetupProperties
		{
			get
			{
				return this.setupProperties;
			}
			set
			{
				this.setupProperties = value;
				this.RaisePropertyChanged("SetupProperties");
			}
		}
		
		///
		/// <summary>Raises the PropertyChanged event for the given property
		/// </summary>
		///
		public void RaisePropertyChanged(string propertyName)
		{
			if ((null != this.PropertyChanged))
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		
		///
		/// <summary>PowerPack code of this plugin
		/// </summary>
		///
		public string PowerPackCode
		{
			get
			{
				return "WF";
			}
		}
		
		///
		/// <summary>Get key properties used in entering configuration strings in Plugin
		/// </summary>
		///
		public ConfigurationEntity ConfigKey
		{
			get
			{
				return new ConfigurationEntity
					       {EntityName = "powf_powerwebformconfigurationSet", PrimaryKey = "powf_powerwebformconfigurationId", POName = "powf_name", PONameValue = "License", POValue = "powf_Value", POValueValue = ""};
			}
		}
		
		///
		/// <summary>Simple message implementation of IRegistration
		/// </summary>
		///
		public void RegistrationMessage(string message)
		{
			this.Progress = message;
		}
		
		///
		/// <summary>Response handler called from registration class when data returns
		/// </summary>
		///
		public void RegistrationResponse(bool success, string message)
		{
			// An empty property name tells bindings that every property may have changed, which
			// refreshes the whole registration display.
			this.RaisePropertyChanged("");
			if ((success == false))
			{
				System.Windows.MessageBox.Show(message);
			}
		}
		
		///
		/// <summary>Requests that this plugin retrieve data from OOB system about registration status
		/// </summary>
		///
		public void RetrieveRegistration()
		{
			this.powerPackRegistration.Retrieve();
		}
		
		///
		/// <summary>Requests that the registration object submit any data changes to OOB system
		/// </summary>
		///
		public void Submit()
		{
			this.powerPackRegistration.Submit();
		}
		
		///
		/// <summary>Requests that the registration object send an unsubscribe request to OOB system
		/// </summary>
		///
		public void Unsubscribe()
		{
			this.powerPackRegistration.Unsubscribe();
		}
		
		///
		/// <summary>Retrieves setup type records
		/// </summary>
		///
		public void RetrieveSetup()
		{
			try
			{
				// Only records whose name begins with the setup prefix are fetched, ordered by
				// name. The literal here has to match PFX_SETUP.
				string url = "/powf_powerwebformconfigurationSet?$filter=startswith(powf_name,\'setup_\')&$select=powf_powerwebformconfigurationId,powf_name,powf_Value&$orderby=powf_name";
				CrmODataService.RestQueryCallback handler = new CrmODataService.RestQueryCallback(this.RetrieveSetupCompleted);
				CrmODataService.RetrieveMultiple(url, handler);
			}
			catch (Exception exception)
			{
				this.RaiseExceptionMessage(exception);
			}
		}
		
		///
		/// <summary>Saves data back to setup type record
		/// </summary>
		///
		public void SaveSetup()
		{
			try
			{
				// Updates run synchronously one item at a time, so IsBusy covers the whole loop.
				// If an update throws, the rest are skipped, and the error popup clears IsBusy.
				this.IsBusy = true;
				foreach (PropertyItem item in this.setupProperties)
				{
					this.UpdateSetupRecord(item);
				}
				this.IsBusy = false;
			}
			catch (Exception exception)
			{
				this.RaiseExceptionMessage(exception);
			}
		}
		
		///
		/// <summary>Starts data migration process
		/// </summary>
		///
		public void Upgrade()
		{
			UpgradeDialogWindow dialog = new UpgradeDialogWindow();
			// The upgrade runs only after the dialog closes with OK. Cancel or closing the window
			// does nothing.
			dialog.Closed += this.upgradeDialog_Closed;
			dialog.Show();
		}
		
		///
		/// <summary>Handles calls from registration PropertyChanged events
		/// </summary>
		///
		private void powerPackRegistration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			
			// Notify inheritors that these have changed
			if (((e.PropertyName == "ActionIsBuy") 
						|| (e.PropertyName == "")))
			{
				this.RaisePropertyChanged("ShowPaymentSection");
			}
			else if ((e.PropertyName == "IsBusy"))
			{
				this.IsBusy = this.powerPackRegistration.IsBusy;
			}
		}
		
		///
		/// <summary>Handles popup dialog closing
		/// </summary>
		///
		private void upgradeDialog_Closed(object sender, EventArgs e)
		{
			UpgradeDialogWindow dialog = ((UpgradeDialogWindow)(sender));
			// DialogResult is a nullable bool and stays null when the window closes without a
			// button, so only an explicit true counts as confirmation.
			if ((dialog.DialogResult.HasValue && dialog.DialogResult.Value))
			{
				this.UpgradeInternal();
			}
		}
		
		///
		/// <summary>Handles callback from data migration process. For integrating with UI.
		/// </summary>
		///
		/// <remarks>Only passes in task that generated callback - not particular key. Use e.PropertyName to programmatically reference which task information is being reported for.</remarks>
		///
		private void dataUpgradeTask_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			DataUpgradeTask dataUpgradeTask = (sender as DataUpgradeTask);
			if ((dataUpgradeTask != null))
			{
				// Task events may arrive off the UI thread, so Progress is set through the
				// dispatcher, where bound controls can be updated.
				System.Windows.Deployment.Current.Dispatcher.BeginInvoke(delegate
					                                                         {
						                                                         if ((e.PropertyName == "Progress"))
						                                                         {
							                                                         this.Progress = dataUpgradeTask.Progress;
						                                                         }
					                                                         });
			}
		}
		
		///
		/// <summary>Handles callback from data migration process. Updates UI after migration process completes.
		/// </summary>
		///
		private void dataUpgradeTask_Finished(object sender, EventArgs e)
		{
			DataUpgradeTask dataUpgradeTask = (sender as DataUpgradeTask);
			if ((dataUpgradeTask != null))
			{
				System.Windows.Deployment.Current.Dispatcher.BeginInvoke(delegate
					                                                         {
						                                                         this.Progress = "";
						                                                         this.IsBusy = false;
						                                                         // The task reports failure through ErrorMessage
						                                                         // instead of an exception, and busy is cleared
						                                                         // before any message is shown.
						                                                         if (!string.IsNullOrWhiteSpace(dataUpgradeTask.ErrorMessage))
						                                                         {
							                                                         System.Windows.MessageBox.Show(dataUpgradeTask.ErrorMessage);
						                                                         }
					                                                         });
			}
		}
		
		///
		/// <summary>Kicks off data migration process
		/// </summary>
		///
		private void UpgradeInternal()
		{
			this.IsBusy = true;
			DataUpgradeTask dataUpgradeTask = new DataUpgradeTask();
			dataUpgradeTask.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(this.dataUpgradeTask_PropertyChanged);
			dataUpgradeTask.Finished += new System.EventHandler(this.dataUpgradeTask_Finished);
			dataUpgradeTask.Start();
		}
		
		///
		/// <summary>Creates default setup
		/// </summary>
		///
		private void CreateDefaultSetup()
		{
			
			this.CreateSetupRecord("Delimiter Separator", ""); ;
		}
		
		///
		/// <summary>Inserts setup record
		/// </summary>
		///
		private void CreateSetupRecord(string name, string value)
		{
			JsonObject setupObject = new JsonObject();
			string jsonName = name;
			string jsonValue = value;
			// The stored name carries the setup prefix so RetrieveSetup's startswith filter finds
			// it. The PropertyItem keeps the bare name. For example, "Delimiter Separator" is
			// stored as "setup_Delimiter Separator".
			jsonName = (PFX_SETUP + name);
			setupObject["powf_name"] = jsonName;
			setupObject["powf_Value"] = jsonValue;
			string json = setupObject.ToString();
			ScriptObject so = CrmODataService.CreateSync("powf_powerwebformconfigurationSet", json);
			string responseJson = ((string)(so.GetProperty("json")));
			string message = ((string)(so.GetProperty("message")));
			bool success = ((bool)(so.GetProperty("success")));
			if ((success == false))
			{
				this.HandleJsonError(responseJson, message);
			}
			else
			{
				JsonValue responseObject = JsonValue.Parse(responseJson);
				// The new record id is read from the OData "d" wrapper of the create response, and
				// only then is the item added locally.
				Guid id = new Guid(((string)(responseObject["d"]["powf_powerwebformconfigurationId"])));
				this.SetupProperties.Add(new PropertyItem {Id = id, Name = name, Value = value});
			}
		}
		
		///
		/// <summary>Updates setup records one at time
		/// </summary>
		///
		private void UpdateSetupRecord(PropertyItem item)
		{
			
			// Only update changed values
			if ((item.Value.Equals(item.OValue) == false))
			{
				JsonObject setupObject = new JsonObject();
				setupObject["powf_Value"] = item.Value;
				string json = setupObject.ToString();
				ScriptObject so = CrmODataService.UpdateSync(item.Id.ToString(), "powf_powerwebformconfigurationSet", json);
				string responseJson = ((string)(so.GetProperty("json")));
				string message = ((string)(so.GetProperty("message")));
				bool success = ((bool)(so.GetProperty("success")));
				if ((success == false))
				{
					this.HandleJsonError(responseJson, message);
				}
				else
				{
					item.OValue = item.Value;
				}
			}
		}
		
		///
		/// <summary>Helper function from getting JsonValue content
		/// </summary>
		///
		private string GetJsonValue(JsonValue jsonValue)
		{
			string value = "";
			if ((jsonValue != null))
			{
				switch (jsonValue.JsonType)
				{
					case JsonType.Array:
						value = "<ArrayValue>";
						break;
					case JsonType.Number:
						value = jsonValue.ToString();
						break;
					case JsonType.String:
					case JsonType.Boolean:
						value = ((string)(jsonValue));
						break;
					case JsonType.Object:
						// Option set and lookup values arrive as objects tagged in __metadata, and
						// they are reduced to their numeric value or display name. Any other
						// object type yields an empty string.
						if ((((string)(jsonValue["__metadata"]["type"])) == "Microsoft.Crm.Sdk.Data.Services.OptionSetValue"))
						{
							value = this.GetJsonValue(jsonValue["Value"]);
						}
						else if ((((string)(jsonValue["__metadata"]["type"])) == "Microsoft.Crm.Sdk.Data.Services.EntityReference"))
						{
							value = this.GetJsonValue(jsonValue["Name"]);
						}
						break;
				}
			}
			return value;
		}
		
		///
		/// <summary>Parses error response data from JSON
		/// </summary>
		///
		private void HandleJsonError(string json, string message)
		{
			// A body that is not JSON, or not shaped like an OData error, falls to the catch,
			// which appends the raw response in its place.
			try
			{
				JsonObject jsonErrorData = ((JsonObject)(JsonValue.Parse(json)));
				jsonErrorData = ((JsonObject)(jsonErrorData["error"]));
				if ((jsonErrorData != null))
				{
					jsonErrorData = ((JsonObject)(jsonErrorData["message"]));
					if ((jsonErrorData != null))
					{
						JsonValue errorMessage = jsonErrorData["value"];
						if ((errorMessage != null))
						{
							message = (message + ("\n\nDescription: " + ((string)(errorMessage))));
						}
					}
				}
			}
			catch
			{
				message = (message + ("\n\nHTTP Response: " + json));
			}
			this.RaiseErrorMessage(message);
		}
		
		///
		/// <summary>Helper method for parsing all Exception information
		/// </summary>
		///
		private void RaiseExceptionMessage(Exception exception)
		{
			string delimiter = "";
			StringBuilder message = new StringBuilder();
			while ((null != exception))
			{
				message.Append(delimiter);
				message.AppendLine(exception.Message);
				message.AppendLine(exception.StackTrace);
				// Every exception after the first is prefixed, so the popup reads outer first,
				// then each inner one in turn.
				delimiter = "Innner Exception: ";
				exception = exception.InnerException;
			}
			this.RaiseErrorMessage(message.ToString());
		}
		
		///
		/// <summary>Helper method for raising message always from UI thread
		/// </summary>
		///
		private void RaiseErrorMessage(string message)
		{
			Action raisePopup = delegate
				                    {
					                    this.IsBusy = false;
					                    System.Windows.MessageBox.Show(message, "Error Message", MessageBoxButton.OK);
				                    };
			// BeginInvoke queues the popup on the UI thread, so this can be called from callbacks
			// on any thread.
			Deployment.Current.Dispatcher.BeginInvoke(raisePopup);
		}
		
		///
		/// <summary>Handles completion of the registration retrieval
		/// </summary>
		///
		private void _powerPackRegistration_RetrieveCompleted(object sender, PowerPackRegistrationEventArgs e)
		{
		}
	}
}
