/*
 * Holds, as plain read-write strings, the schema names a plugin logger uses: a configuration
 * entity and two of its attributes, a plugin name, and a log entity with three attributes.
 */
#region Imports
using System.ServiceModel;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System.Security.Cryptography;
using Microsoft.Xrm.Sdk.Client;
#endregion
namespace TelriNia.Xrm.Common
{
public class PluginLoggerConfig
{
/// <summary>
/// Nothing is set here, so all eight names stay null until assigned, and no setter rejects null,
/// empty or repeated values.
/// </summary>
public PluginLoggerConfig() {}
/// <summary>
/// The next three names cover the configuration entity, its primary attribute and its value
/// attribute.
/// </summary>
private string configEntityName;
public string ConfigEntityName
{
get { return configEntityName; }
set { configEntityName = value; }
}
private string configPrimaryAttributeName;
public string ConfigPrimaryAttributeName
{
get { return configPrimaryAttributeName; }
set { configPrimaryAttributeName = value; }
}
private string configValueAttributeName;
public string ConfigValueAttributeName
{
get { return configValueAttributeName; }
set { configValueAttributeName = value; }
}
private string logPluginName;
public string LogPluginName
{
get { return logPluginName; }
set { logPluginName = value; }
}
/// <summary>
/// The last four name the log entity and its primary, level and message attributes.
/// </summary>
private string logEntityName;
public string LogEntityName
{
get { return logEntityName; }
set { logEntityName = value; }
}
private string logPrimaryAttributeName;
public string LogPrimaryAttributeName
{
get { return logPrimaryAttributeName; }
set { logPrimaryAttributeName = value; }
}
private string logLevelAttributeName;
public string LogLevelAttributeName
{
get { return logLevelAttributeName; }
set { logLevelAttributeName = value; }
}
private string logMessageAttributeName;
public string LogMessageAttributeName
{
get { return logMessageAttributeName; }
set { logMessageAttributeName = value; }
}
}
}
