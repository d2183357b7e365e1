/*
 * Holds a start and an end DateTime as a data contract whose wire names are startTime and endTime.
 */
using System;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Runtime.Serialization;
[global::System.Runtime.Serialization.DataContractAttribute()]
public class TimeFrame {
    
    /// <summary>
    /// Hidden from the debugger, so the properties show the values instead.
    /// </summary>
    [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
    private System.DateTime startTimeField;
    
    [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
    private System.DateTime endTimeField;
    /// <summary>
    /// Both times start as DateTime.MinValue until set.
    /// </summary>
    public TimeFrame() {
    }
    
    /// <summary>
    /// Name maps the PascalCase property to the lowercase wire name.
    /// </summary>
    [global::System.Runtime.Serialization.DataMemberAttribute(Name="startTime")]
    public System.DateTime StartTime {
        get {
            return this.startTimeField;
        }
        set {
            this.startTimeField = value;
        }
    }
    
    [global::System.Runtime.Serialization.DataMemberAttribute(Name="endTime")]
    public System.DateTime EndTime {
        get {
            return this.endTimeField;
        }
        set {
            this.endTimeField = value;
        }
    }

}
