/*
 * Holds the editable search configuration: a list of searches, each pairing one entity with the
 * fields to search, chosen from six fixed entities and field lists built in code. Initialize must
 * run first, since it fills the entity list and adds the single placeholder search row. Selecting
 * a search loads that entity's field list, which is cached per entity name. SetSelectedEntity and
 * SetSelectedAttribute turn placeholder rows into real entries and reject duplicates with a
 * warning event. ToXml writes every non-placeholder search inside one Config element. The
 * registration members return fixed values or just pass status on to the view.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Xml;
using System.Xml.Linq;
using System.IO;
using System.Linq;
using System.Text;
using TelriNia.Xrm.PowerPack.ReadingPane;
using TelriNia.Xrm.PowerPack;
using System.ComponentModel;
using System.Net.NetworkInformation;
using TelriNia.Xrm.PowerPack.PowerSearchConfiguration;
using TelriNia.Xrm.OrganizationService;
using TelriNia.Prirator.CRM;
using System.Json;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using ImageTools;
using ImageTools.IO.Gif;
using ImageTools.Controls;
using System.Windows.Browser;
using DynamixCRM.DataObjects;
using System.Collections;

namespace TelriNia.Xrm.PowerPack.PowerSearchConfiguration 
{
	#pragma warning disable 1591
	///
	/// <summary>
	/// Main TestViewModel, 
	/// </summary>
	///
	///
	///<seealso cref="IMainViewModel" />
	///<seealso cref="IRegistration" />
	///<seealso cref="INotifyPropertyChanged" />
	#pragma warning restore 1591
	public class TestViewModel : IMainViewModel, INotifyPropertyChanged, IRegistration
	{
		//******************************************************************************************************************************
		// Class Constants, Enums, Events, Fields, Properties, Constructor, & Finalizer
		#region Public Fields

		#endregion
		#region Private Constants

		private const string _selectEntityPlaceholder = "(Select Entity)";
		/// <summary>
		/// Display text of the placeholder field row; DeleteSelectedAttribute matches on this text
		/// in the same way, and AddEmptySearchField finds the row by its empty Name.
		/// </summary>
		private const string _selectFieldPlaceholder = "(Select Field)";

		#endregion

		#region Private Fields

		/// <summary>
		/// The search being edited; SetSelectedEntity, SetSelectedAttribute and AddEmptySearchField
		/// all read it without a null check, so one must be selected before they are called.
		/// </summary>
		private ConfigSearch _selectedSearchFor;
		private PowerPackRegistration _registration;
		private SetupViewModel _setupViewModel;
		/// <summary>
		/// Private field behind AttributeListChanged, so that AddAttributeListChangedEvent can
		/// invoke the delegate directly.
		/// </summary>
		private event EventHandler _attributeListChanged;

		#endregion

		#region Public Constructors and Destructors

		#pragma warning disable 1591
		public TestViewModel()
		{
			// Created here, so SetupViewModel is never null unless a caller assigns null.
			_setupViewModel = new SetupViewModel();
		}
		#pragma warning restore 1591

		#endregion

		#region Public Events

		#pragma warning disable 1591
		/// <summary>
		/// The custom accessors pass subscriptions to the private field, because an event with
		/// explicit accessors cannot be raised by name.
		/// </summary>
		public event EventHandler AttributeListChanged
		{
			add { _attributeListChanged += value; }
			remove { _attributeListChanged -= value; }
		}
		#pragma warning restore 1591

		#endregion

		#region ISupportEmbeddedRegistration membership

		#pragma warning disable 1591
		public TelriNia.Xrm.PowerPack.ReadingPane.SetupViewModel SetupViewModel
		{
			get
			{
				return _setupViewModel;
			}
			set
			{
				_setupViewModel = value;
				RaisePropertyChanged("SetupViewModel");
			}
		}
		#pragma warning restore 1591

		#pragma warning disable 1591
		public bool IsBusy { get; set; }
		#pragma warning restore 1591

		#pragma warning disable 1591
		public string Progress { get; set; }
		#pragma warning restore 1591

		#pragma warning disable 1591
		public TelriNia.Xrm.PowerPack.ReadingPane.ReadingPaneConfigViewModel ReadingPane
		{
			get { return null; }
		}
		#pragma warning restore 1591

		#pragma warning disable 1591
		public bool ShowPaymentSection
		{
			get { return true; }
		}
		#pragma warning restore 1591

		#pragma warning disable 1591
		public string Status
		{
			get { return "Registering..."; }
		}
		#pragma warning restore 1591

		#pragma warning disable 1591
		public TelriNia.Xrm.PowerPack.PowerPackRegistration Registration
		{
			get { return _registration; }
		}
		#pragma warning restore 1591
		#endregion



		#pragma warning disable 1591
		/// <summary>
		/// The value is stored before the attribute list is loaded, because
		/// SetSelectedSearchForAttributes reads _selectedSearchFor; setting null stores null but
		/// leaves SelectedSearchForAttributes unchanged.
		/// </summary>
		public ConfigSearch SelectedSearchFor
		{
			get { return _selectedSearchFor; }
			set
			{

				_selectedSearchFor = value;
				SetSelectedSearchForAttributes();
				RaisePropertyChanged("SelectedSearchFor");
		}

		}
		#pragma warning restore 1591

		#pragma warning disable 1591
		/// <summary>
		/// Replaced as a whole with a collection cached in _entityAttributes, so every search on
		/// the same entity shares one list instance.
		/// </summary>
		public ObservableCollection<ConfigAttribute> SelectedSearchForAttributes
		{
			get { return _selectedSearchForAttributes; }
			set 
			{ 
				_selectedSearchForAttributes = value;
				RaisePropertyChanged("SelectedSearchForAttributes");
			}
		}
		#pragma warning restore 1591

		/// <summary>
		/// Field lists keyed by entity logical name, built the first time an entity is selected and
		/// never removed. An unknown key, including the placeholder's empty name, is cached with an
		/// empty list.
		/// </summary>
		Dictionary<string, ObservableCollection<ConfigAttribute>> _entityAttributes = new Dictionary<string, ObservableCollection<ConfigAttribute>>();

		ObservableCollection<ConfigAttribute> _selectedSearchForAttributes = new ObservableCollection<ConfigAttribute>();

		ObservableCollection<ConfigEntity> _availableEntities = new ObservableCollection<ConfigEntity>();

		#pragma warning disable 1591
		public ObservableCollection<ConfigEntity> AvailableEntities
		{
			get { return _availableEntities; }
		}
		#pragma warning restore 1591

		#region Configuration Tab

		/// <summary>
		/// All searches, including at most one placeholder row whose entity Name is empty, which
		/// AddEmptySearchFor ensures.
		/// </summary>
		ObservableCollection<ConfigSearch> _configSearchList = new ObservableCollection<ConfigSearch>();

		#pragma warning disable 1591
		public ObservableCollection<ConfigSearch> ConfigSearchList
		{
			get { return _configSearchList; }
		}
		#pragma warning restore 1591

		#endregion Configuration Tab

		//******************************************************************************************************************************
		// Class Methods
		#region Public Methods

		#pragma warning disable 1591
		public void RetrieveRegistration()
		{
		}
		#pragma warning restore 1591

		#pragma warning disable 1591
		public void Submit()
		{
		}
		#pragma warning restore 1591

		#pragma warning disable 1591
		public void Unsubscribe()
		{
		}
		#pragma warning restore 1591
		#region INotifyMemberChanging/ed

		//******************************************************************************************************************************
		// Class Members/Events	
		//event
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Checks that there are subscribers first; an empty name tells bindings that every
		/// property changed.
		/// </summary>
		public void RaisePropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		#endregion

		#region MessageHandling via ViewModel

		#region ConfigKey
		
		#pragma warning disable 1591
		public ConfigurationEntity ConfigKey
		{ 
			get 
			{
                // Returns a new instance on each read; it names the record, key, name and value
                // columns used to store this configuration.
                return new ConfigurationEntity()
                {
                    EntityName = "paconfig_powersearch",
                    PrimaryKey = "paconfig_powersearchid",
                    POName = "paconfig_name",
                    PONameValue = "paconfig_powersearch",
                    POValue = "paconfig_configuration",
                    POValueValue = ""
                };
			}
		}
		#pragma warning restore 1591


#pragma warning disable 1591
		public string PowerPackCode
		{ 
			get { return "PS"; }
		}
#pragma warning restore 1591

		#endregion

		#pragma warning disable 1591
		public void RegistrationMessage(string message)
		{
			// Stores the text but raises no change notification; RegistrationResponse later
			// refreshes all bindings, which picks it up.
			Progress = message;
		}
		#pragma warning restore 1591

		#pragma warning disable 1591
		public void RegistrationResponse(bool success, string message)
		{
			// An empty property name refreshes every binding at once, including Progress and
			// Status.
			RaisePropertyChanged("");
			// Failure shows the message in a modal box; success shows nothing more.
			if (!success)
			{
				MessageBoxResult result = MessageBox.Show(message);
			}
		}
		#pragma warning restore 1591

		#pragma warning disable 1591
		public event ViewModelMessageEventHandler ViewModelMessage;
		#pragma warning restore 1591
		#pragma warning disable 1591
		/// <summary>
		/// Sends a level and text to the view; nothing happens when no handler is attached.
		/// </summary>
		public void RaiseViewModelMessage(ViewModelMessageLevel level, string message)
		{
			if (ViewModelMessage != null)
			{
				ViewModelMessage(this, new ViewModelMessageEventArgs(level, message));
			}
		}
		#pragma warning restore 1591

		#endregion

		#endregion

		/// <summary>
		/// Appends without clearing, so each call adds another six entries. The Case entry uses the
		/// logical name incident, which is the key SetSelectedSearchForAttributes matches.
		/// </summary>
		private void InitializeEntities()
		{
			ConfigEntity entity = new ConfigEntity();
			entity.DisplayName = "Contact";
			entity.Name = "contact";
			_availableEntities.Add(entity);
			entity = new ConfigEntity();
			entity.DisplayName = "Account";
			entity.Name = "account";
			_availableEntities.Add(entity);
			entity = new ConfigEntity();
			entity.DisplayName = "Lead";
			entity.Name = "lead";
			_availableEntities.Add(entity);
			entity = new ConfigEntity();
			entity.DisplayName = "Opportunity";
			entity.Name = "opportunity";
			_availableEntities.Add(entity);
			entity = new ConfigEntity();
			entity.DisplayName = "Case";
			entity.Name = "incident";
			_availableEntities.Add(entity);
			entity = new ConfigEntity();
			entity.DisplayName = "Email Activities";
			entity.Name = "email";
			_availableEntities.Add(entity);
		}

		private void InitializeConfiguration()
		{
			AddEmptySearchFor();
		}
		
		/// <summary>
		/// Gets the field list for the selected search's entity from the cache, or builds it
		/// through the switch and caches it. For a real entity it then makes sure the search has a
		/// placeholder field when it has no fields. Finally it publishes the list through
		/// SelectedSearchForAttributes. It does nothing when no search is selected.
		/// </summary>
		private void SetSelectedSearchForAttributes()
		{
			if (_selectedSearchFor != null)
			{
				ObservableCollection<ConfigAttribute> attributes = null;
				// The placeholder search has Name "", so the key is empty and the switch adds
				// nothing.
				string key = _selectedSearchFor.SearchEntity.Name;
				
				if (_entityAttributes.ContainsKey(key))
				{
					attributes = _entityAttributes[key];
				}
				else
				{
					attributes = new ObservableCollection<ConfigAttribute>();
					// The case labels are the Name values given in InitializeEntities; any other
					// key matches no case and leaves the list empty.
					switch(key)
					{
						case "contact":
							attributes.Add(new ConfigAttribute() { DisplayName = "First Name", Name = "firstname", TypeName = "System.String", TypeCode = AttributeTypeCode.String });
							attributes.Add(new ConfigAttribute() { DisplayName = "Last Name", Name = "lastname", TypeName = "System.String", TypeCode = AttributeTypeCode.String });
							attributes.Add(new ConfigAttribute() { DisplayName = "State", Name = "address1_stateorprovince", TypeName = "System.String", TypeCode = AttributeTypeCode.String });
							attributes.Add(new ConfigAttribute() { DisplayName = "Zip Code", Name = "address1_postalcode", TypeName = "System.String", TypeCode = AttributeTypeCode.Integer });
							attributes.Add(new ConfigAttribute() { DisplayName = "Account Balance", Name = "accountbalance", TypeName = "System.Double", TypeCode = AttributeTypeCode.Double });
							attributes.Add(new ConfigAttribute() { DisplayName = "Never Email Me", Name = "donotemail", TypeName = "System.Boolean", TypeCode = AttributeTypeCode.Boolean });
						break;
						case "account":
							attributes.Add(new ConfigAttribute() { DisplayName = "Name", Name = "name", TypeName = "System.String" });
							attributes.Add(new ConfigAttribute() { DisplayName = "Company", Name = "name", TypeName = "System.String" });
							attributes.Add(new ConfigAttribute() { DisplayName = "City", Name = "address1_city", TypeName = "System.String" });
							attributes.Add(new ConfigAttribute() { DisplayName = "State", Name = "address1_stateorprovince", TypeName = "System.String" });
							attributes.Add(new ConfigAttribute() { DisplayName = "Website", Name = "websiteurl", TypeName = "System.String" });
							attributes.Add(new ConfigAttribute() { DisplayName = "Stock Exchange", Name = "address1_stateorprovince", TypeName = "System.String" });
							attributes.Add(new ConfigAttribute() { DisplayName = "Annual Revenue", Name = "revenue", TypeName = "System.String", TypeCode = AttributeTypeCode.Money });
							attributes.Add(new ConfigAttribute() { DisplayName = "Number of Employees", Name = "numberofemployees", TypeName = "System.String" });
							attributes.Add(new ConfigAttribute() { DisplayName = "DonotBulkPostalMail", Name = "donotbulkpostalmail", TypeName = "System.String" });
							attributes.Add(new ConfigAttribute() { DisplayName = "IsPrivate", Name = "isprivate", TypeName = "System.String" });
							attributes.Add(new ConfigAttribute() { DisplayName = "DonotSendMM", Name = "donotsendmm", TypeName = "System.String" });
						break;
						case "lead":
							attributes.Add(new ConfigAttribute() { DisplayName = "First Name", Name = "firstname", TypeName = "System.String" });
							attributes.Add(new ConfigAttribute() { DisplayName = "Last Name", Name = "lastname", TypeName = "System.String" });
							attributes.Add(new ConfigAttribute() { DisplayName = "State", Name = "address1_stateorprovince", TypeName = "System.String" });
							attributes.Add(new ConfigAttribute() { DisplayName = "Zip Code", Name = "address1_postalcode", TypeName = "System.String" });
							attributes.Add(new ConfigAttribute() { DisplayName = "Credit Score", Name = "creditscore", TypeName = "System.String", TypeCode = AttributeTypeCode.Integer });
							attributes.Add(new ConfigAttribute() { DisplayName = "Credit On Hold", Name = "creditonhold", TypeName = "System.String", TypeCode = AttributeTypeCode.Boolean });
						break;
						case "opportunity":
							attributes.Add(new ConfigAttribute() { DisplayName = "Topic", Name = "name", TypeName = "System.String", TypeCode = AttributeTypeCode.String });
							attributes.Add(new ConfigAttribute() { DisplayName = "Account", Name = "name", TypeName = "System.String", TypeCode = AttributeTypeCode.String });
							attributes.Add(new ConfigAttribute() { DisplayName = "State", Name = "address1_stateorprovince", TypeName = "System.String", TypeCode = AttributeTypeCode.String });
							attributes.Add(new ConfigAttribute() { DisplayName = "Zip Code", Name = "address1_postalcode", TypeName = "System.String", TypeCode = AttributeTypeCode.Integer });
							attributes.Add(new ConfigAttribute() { DisplayName = "Est. Revenue", Name = "estimatedvalue", TypeName = "System.String", TypeCode = AttributeTypeCode.Money });
						break;
						case "incident":
							attributes.Add(new ConfigAttribute() { DisplayName = "Topic", Name = "title", TypeName = "System.String" });
							attributes.Add(new ConfigAttribute() { DisplayName = "Account", Name = "name", TypeName = "System.String" });
							attributes.Add(new ConfigAttribute() { DisplayName = "State", Name = "address1_stateorprovince", TypeName = "System.String" });
							attributes.Add(new ConfigAttribute() { DisplayName = "Zip Code", Name = "address1_postalcode", TypeName = "System.String", TypeCode = AttributeTypeCode.Integer });
						break;
						case "email":
							attributes.Add(new ConfigAttribute() { DisplayName = "Description", Name = "description", TypeName = "System.String" });
							attributes.Add(new ConfigAttribute() { DisplayName = "Subject", Name = "subject", TypeName = "System.String" });
							attributes.Add(new ConfigAttribute() { DisplayName = "Regarding", Name = "regardingobjectid_name", TypeName = "System.String" });
							attributes.Add(new ConfigAttribute() { DisplayName = "Sent", Name = "datesent", TypeName = "System.DateTime" });
							attributes.Add(new ConfigAttribute() { DisplayName = "Attachments", Name = "statuscodename", TypeName = "System.String" });
							attributes.Add(new ConfigAttribute() { DisplayName = "Owner", Name = "firstname", TypeName = "System.String" });
							attributes.Add(new ConfigAttribute() { DisplayName = "Received", Name = "createdbyname", TypeName = "System.DateTime" });
						break;
					}
					// Cached after building, so a later selection of the same entity returns this
					// same collection instead of a new one.
					_entityAttributes.Add(key, attributes);
				}

				// Skipped for the placeholder search, so it never gets a placeholder field.
				if (key != "")
				{
					
					// Only a search with no fields gets one. A search that already has fields
					// keeps them unchanged.
					if (_selectedSearchFor.SearchAttributes.Count == 0)
					{
						AddEmptySearchField();
					}
					
				}

				// Assigned through the property so the view is notified.
				SelectedSearchForAttributes = attributes;
			}// end if (_selectedSearchFor != null)
		}
		

		/// <summary>
		/// Raises AttributeListChanged with empty arguments when any handler is subscribed.
		/// </summary>
		private void AddAttributeListChangedEvent()
		{
			if (_attributeListChanged != null)
			{
				_attributeListChanged(this, new EventArgs());
			}
		}

		#pragma warning disable 1591
		public void AddEmptySearchField()
		{
			// Keeps at most one field with an empty Name in the selected search; a second call
			// while that row still exists adds nothing.
			if (_selectedSearchFor.SearchAttributes.Where(x => x.Name == "").Count() == 0)
			{
				_selectedSearchFor.SearchAttributes.Add(new ConfigAttribute() { DisplayName = _selectFieldPlaceholder, Name = "", TypeName = "" });
			}
		}
		#pragma warning restore 1591

		#pragma warning disable 1591
		public void AddEmptySearchFor()
		{
			// Keeps at most one placeholder search. Once SetSelectedEntity gives the placeholder a
			// real entity, no empty-named row is left, so the next call adds a fresh one.
			if (_configSearchList.Where(x => x.SearchEntity.Name == "").Count() == 0)
			{
				_configSearchList.Add(new ConfigSearch() {SearchEntity = new ConfigEntity() {DisplayName = _selectEntityPlaceholder, Name = ""}, SearchAttributes = new ObservableCollection<ConfigAttribute>() });
			}
		}
		#pragma warning restore 1591

		#pragma warning disable 1591
		public void DeleteSelectedSearchFor()
		{
			if (_selectedSearchFor != null)
			{
				// The placeholder row is recognized by its display text and kept. The selection is
				// not cleared after removal, so _selectedSearchFor can still refer to the removed
				// search.
				if (!_selectedSearchFor.SearchEntity.DisplayName.Equals(_selectEntityPlaceholder))
				{
					bool deleted = _configSearchList.Remove(_selectedSearchFor);
				}
			}
		}
		#pragma warning restore 1591

		#pragma warning disable 1591
		public void DeleteSelectedAttribute()
		{
			if (_selectedSearchFor != null)
			{
				if (_selectedSearchFor.SelectedAttribute != null)
				{
					// The placeholder field is recognized by display text and kept. Other fields
					// are removed from the selected search only, and the cached entity field lists
					// are not touched.
					if (!_selectedSearchFor.SelectedAttribute.DisplayName.Equals(_selectFieldPlaceholder))
					{
						bool deleted = _selectedSearchFor.SearchAttributes.Remove(_selectedSearchFor.SelectedAttribute);
					}
				}
			}
		}
		#pragma warning restore 1591

		#pragma warning disable 1591
		public void ImageLoadingFailed(ConfigSearch configSearch)
		{
		}
		#pragma warning restore 1591

		#pragma warning disable 1591
		/// <summary>
		/// Entities are loaded before the placeholder search is added; calling this again adds six
		/// more entities, but not a second placeholder row.
		/// </summary>
		public void Initialize()
		{
			InitializeEntities();

			InitializeConfiguration();
		}// end Initialize()
		#pragma warning restore 1591

		#pragma warning disable 1591
		public void LoadReadingPaneEntities()
		{
		}
		#pragma warning restore 1591
		
		#pragma warning disable 1591
		public void SaveConfig()
		{
		}
		#pragma warning restore 1591

		#pragma warning disable 1591
		public void SetSelectedEntity(ConfigEntity selectedEntity)
		{
			// Compares by logical Name across all searches. Example: when one search already uses
			// account and Account is chosen again, a Warning with the text "Account has already
			// been selected" is raised and nothing changes.
			IEnumerable<ConfigSearch> existingEntity = _configSearchList.Where(x => x.SearchEntity.Name.Equals(selectedEntity.Name));
			if (existingEntity.Count() > 0)
			{
				RaiseViewModelMessage(ViewModelMessageLevel.Warning, selectedEntity.DisplayName + " has already been selected");
			}
			else
			{
				// Stores the shared ConfigEntity from AvailableEntities, usually replacing the
				// placeholder entity; the reload that follows loads its fields and adds a
				// placeholder field.
				_selectedSearchFor.SearchEntity = selectedEntity;
				SetSelectedSearchForAttributes();
			}
		}
		#pragma warning restore 1591

		#pragma warning disable 1591
		public void SetSelectedAttribute(ConfigAttribute selectedAttribute)
		{
			// Compares by Name within the selected search only, so the same field may appear in
			// different searches.
			IEnumerable<ConfigAttribute> existingAttribute = _selectedSearchFor.SearchAttributes.Where(x => x.Name.Equals(selectedAttribute.Name));
			if (existingAttribute.Count() > 0)
			{
				RaiseViewModelMessage(ViewModelMessageLevel.Warning, selectedAttribute.DisplayName + " has already been selected");
			}
			else
			{
				// Copies the chosen values into the existing selected field rather than replacing
				// it, so the row keeps its place in SearchAttributes. A placeholder field becomes
				// a real field this way. SelectedAttribute must not be null.
				ConfigAttribute attribute = _selectedSearchFor.SelectedAttribute;
				attribute.DisplayName = selectedAttribute.DisplayName;
				attribute.Name = selectedAttribute.Name;
				attribute.TypeCode = selectedAttribute.TypeCode;
				attribute.TypeName = selectedAttribute.TypeName;
				
			}
		}
		#pragma warning restore 1591

		#pragma warning disable 1591
		public string ToXml()
		{
			StringBuilder sb = new StringBuilder();
			// Fragment conformance with no declaration lets the result be embedded in other XML
			// and accept raw content.
			XmlWriterSettings writerSettings = new XmlWriterSettings() { ConformanceLevel = ConformanceLevel.Fragment, OmitXmlDeclaration = true};
			XmlWriter writer = XmlWriter.Create(sb, writerSettings);

			writer.WriteStartElement("Config");

			// Placeholder searches are left out. Each search's own XML is written raw, without
			// escaping or checks. With no real searches the result is an empty Config element.
			foreach (ConfigSearch search in _configSearchList.Where(x => x.SearchEntity.Name != ""))
			{
				writer.WriteRaw(search.ToXml());
			}

			writer.WriteEndElement();
			// Flushing and closing push the writer's buffered output into the StringBuilder.
			// Without this the returned string could be incomplete.
			writer.Flush();
			writer.Close();

			return sb.ToString();

		}
		#pragma warning restore 1591

	}// end TestViewModel
}// end TelriNia.Xrm.PowerPack.PowerSearchConfiguration
