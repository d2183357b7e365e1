/*
 * Carries a registrant's first name, last name and email as a data contract, with each property
 * reading and writing a private backing field with no checks.
 */
using System.Diagnostics;
using System.Xml.Serialization;
using System.Runtime.Serialization;
[global::System.Runtime.Serialization.DataContractAttribute()]
public class Registrant {
    
    /// <summary>
    /// Backing fields are hidden from the debugger, so only the properties show the values.
    /// </summary>
    [System.Diagnostics.DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
    private string firstNameField;
    
    [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
    private string lastNameField;
    
    [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
    private string emailField;
    public Registrant() {
    }

    /// <summary>
    /// Without a Name argument, the member is serialized as firstName, matching the property.
    /// </summary>
    [global::System.Runtime.Serialization.DataMemberAttribute()]
    public string firstName {
        get {
            return this.firstNameField;
        }
        // Any string, null included, is stored as given.
        set {
            this.firstNameField = value;
        }
    }
    
    [global::System.Runtime.Serialization.DataMemberAttribute()]
    public string lastName {
        get {
            return this.lastNameField;
        }
        set {
            this.lastNameField = value;
        }
    }
    
    [global::System.Runtime.Serialization.DataMemberAttribute()]
    public string email {
        get {
            return this.emailField;
        }
        set {
            this.emailField = value;
        }
    }
}
