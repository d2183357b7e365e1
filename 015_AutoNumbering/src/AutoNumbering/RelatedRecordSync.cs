/*
 * Reads a target record that carries a number and a name separated by '|' plus per-field counter
 * settings, then registers that field in series records holding XML settings. Sync first looks up
 * five prerequisite records through QueryHelper, and each must come back as exactly one match or
 * the call returns without changes. When RetrieveByKeyAndGuid finds a match, AppendSeriesNode adds
 * a node to the series of each existing step. Otherwise CreateSeries builds two new series, and
 * Sync creates two steps plus an image.
 */
using System;
using System.Linq;
using System.Security;
using System.Xml;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace AutoNumbering
{
    class RelatedRecordSync
    {
public RelatedRecordSync()
{
}

/// <summary>
/// Takes the input parameter under the resolved key, casts it to Entity and hands it to the
/// overload below, so a value that is not an Entity fails the cast before any work is done.
/// </summary>
public static void Sync(IPluginExecutionContext context, IOrganizationService service)
{
Sync((Entity)context.InputParameters[StringResolver.ResolveString(126)], service);
}

public static void Sync(Entity target, IOrganizationService service)
{
EntityCollection results;
Guid firstFilterId;
Guid secondFilterId;
Guid seriesId;
Guid firstMessageId;
Guid secondMessageId;
Guid defaultEntryId;
Guid ownerId;
Guid secondSeriesId;
string entityName = "";
int typeCode = 0;
string fieldName = "";
string seed = "";
int counterLength = 0;
string counterFill = "";
bool rollover = false;
// The combined value must split into exactly two '|'-separated parts. For example, "42|sample"
// gives typeCode 42 and entityName "sample", "42|" gives an empty entityName, and "1|a|b" gives
// three parts and ends the call with no changes. The full string is also the lookup key later
// passed to RetrieveByKeyAndGuid.
string combinedValue = target.GetAttributeValue<string>(StringResolver.ResolveString(1522)).ToString();
string[] parts = combinedValue.Split(new char[]{'|'});
if ((parts.Length != 2)) {
return;
}
// Int32.Parse throws FormatException when the first part is not an integer, as in "x|sample", so
// such input ends in an exception rather than a silent return.
typeCode = Int32.Parse(parts[0]);
entityName = parts[1];
// The four counter settings are optional. Absent attributes leave seed and counterFill as "",
// counterLength as 0 and rollover as false, and a present but null string is also turned into "".
if (target.Contains(StringResolver.ResolveString(3268))) {
seed = target.GetAttributeValue<string>(StringResolver.ResolveString(3268)) ?? "";
}
if (target.Contains(StringResolver.ResolveString(3301))) {
counterLength = target.GetAttributeValue<int>(StringResolver.ResolveString(3301));
}
if (target.Contains(StringResolver.ResolveString(3330))) {
counterFill = target.GetAttributeValue<string>(StringResolver.ResolveString(3330)) ?? "";
}
if (target.Contains(StringResolver.ResolveString(3363))) {
rollover = target.GetAttributeValue<bool>(StringResolver.ResolveString(3363));
}
else
{
rollover = false;
}
// fieldName and ownerId have no Contains check. The owner value is read through the indexer and
// cast straight to Guid, so it must be present and hold a Guid.
fieldName = target.GetAttributeValue<string>(StringResolver.ResolveString(1648)).ToString();
ownerId = ((Guid)(target[StringResolver.ResolveString(1162)]));
// Each of the five lookups below must return exactly one entity. Zero or several matches return
// silently, and nothing is created or updated because every write comes after these checks.
results = QueryHelper.RetrieveDefaultEntries(service);
if (((results.Entities.Count == 1) == false)) {
return;
}
defaultEntryId = results.Entities[0].Id;
results = QueryHelper.RetrieveFirstMatchingEntries(service);
if (((results.Entities.Count == 1) == false)) {
return;
}
firstMessageId = results.Entities[0].Id;
results = QueryHelper.RetrieveSecondMatchingEntries(service);
if (((results.Entities.Count == 1) == false)) {
return;
}
secondMessageId = results.Entities[0].Id;
// Both filter lookups pair a message id with the parsed typeCode, so firstFilterId and
// secondFilterId depend on the number taken from the combined value.
results = QueryHelper.RetrieveByIdAndCount(service, firstMessageId, typeCode);
if (((results.Entities.Count == 1) == false)) {
return;
}
firstFilterId = results.Entities[0].Id;
results = QueryHelper.RetrieveByIdAndCount(service, secondMessageId, typeCode);
if (((results.Entities.Count == 1) == false)) {
return;
}
secondFilterId = results.Entities[0].Id;
// Any match for the combined value and owner selects the path that extends existing series instead
// of creating new ones.
results = QueryHelper.RetrieveByKeyAndGuid(service, combinedValue, ownerId);
if ((results.Entities.Count > 0)) {
string existingId = results.Entities[0].Id.ToString();
// The first step must exist exactly once for this entityName, and unlike the prerequisite checks,
// a miss here throws.
results = QueryHelper.RetrieveByCombinedValue(service, entityName, StringResolver.ResolveString(1786));
if (((results.Entities.Count == 1) == false)) {
throw new InvalidPluginExecutionException(StringResolver.ResolveString(5966));
}
Entity firstStep = results.Entities[0];
// The step's reference attribute supplies the series to extend, and it must be present or the
// Attributes indexer throws.
EntityReference seriesReference = ((EntityReference)(firstStep.Attributes[StringResolver.ResolveString(1799)]));
seriesId = seriesReference.Id;
string result = AppendSeriesNode(service, seriesId, fieldName, rollover, seed, counterLength, counterFill, ownerId);
if (((result == StringResolver.ResolveString(1876)) == false)) {
throw new InvalidPluginExecutionException(StringResolver.ResolveString(6112));
}
// The step is written back as retrieved, with none of its attributes changed here, after its
// series XML has been saved.
service.Update(firstStep);
results = QueryHelper.RetrieveByCombinedValue(service, entityName, StringResolver.ResolveString(2031));
// When the second step is missing, it is rebuilt with its own new series. It receives the first
// step's series id, which lands in the same attribute the create path fills.
if (((results.Entities.Count == 1) == false)) {
CreateStepWithImage(target, service, entityName, fieldName, rollover, seed, counterLength, counterFill, ownerId, firstMessageId, defaultEntryId, secondMessageId, secondFilterId, seriesId);
}
else
{
Entity secondStep = results.Entities[0];
seriesReference = ((EntityReference)(secondStep.Attributes[StringResolver.ResolveString(1799)]));
seriesId = seriesReference.Id;
result = AppendSeriesNode(service, seriesId, fieldName, rollover, seed, counterLength, counterFill, ownerId);
if (((result == StringResolver.ResolveString(1876)) == false)) {
throw new InvalidPluginExecutionException(StringResolver.ResolveString(6252));
}
service.Update(secondStep);
}
}
else
{
// Two series are created with identical settings, one for each step, and each starts from the XML
// built in CreateSeries.
seriesId = CreateSeries(target, service, entityName, fieldName, rollover, seed, counterLength, counterFill, ownerId);
secondSeriesId = CreateSeries(target, service, entityName, fieldName, rollover, seed, counterLength, counterFill, ownerId);
// One Entity object is filled once and created twice. After the first Create, only the name,
// filter, message and series reference are overwritten, so every other attribute, including the
// one holding seriesId, is shared by both steps.
Entity step = new Entity(StringResolver.ResolveString(3154));
step[StringResolver.ResolveString(4428)] = false;
step[StringResolver.ResolveString(4459)] = (new OptionSetValue(1));
step[StringResolver.ResolveString(4492)] = (new BooleanManagedProperty(true));
step[StringResolver.ResolveString(4521)] = (new BooleanManagedProperty(false));
step[StringResolver.ResolveString(4538)] = (new OptionSetValue(0));
step[StringResolver.ResolveString(388)] = (StringResolver.ResolveString(6392) + entityName);
step[StringResolver.ResolveString(4739)] = (new EntityReference(StringResolver.ResolveString(4764), defaultEntryId));
step[StringResolver.ResolveString(4785)] = (10);
step[StringResolver.ResolveString(4794)] = (new EntityReference(StringResolver.ResolveString(4819), firstMessageId));
step[StringResolver.ResolveString(4840)] = (new OptionSetValue(20));
step[StringResolver.ResolveString(4851)] = (new OptionSetValue(0));
step[StringResolver.ResolveString(4890)] = (new EntityReference(StringResolver.ResolveString(4927), firstFilterId));
step[StringResolver.ResolveString(1799)] = (new EntityReference(StringResolver.ResolveString(3045), seriesId));
step[StringResolver.ResolveString(4960)] = seriesId;
service.Create(step);
step[StringResolver.ResolveString(388)] = (StringResolver.ResolveString(4547) + entityName);
step[StringResolver.ResolveString(4890)] = (new EntityReference(StringResolver.ResolveString(4927), secondFilterId));
step[StringResolver.ResolveString(4794)] = (new EntityReference(StringResolver.ResolveString(4819), secondMessageId));
step[StringResolver.ResolveString(1799)] = (new EntityReference(StringResolver.ResolveString(3045), secondSeriesId));
Guid secondStepId = service.Create(step);
// The image is attached only to the second step and stores the first series id, which matches what
// CreateStepWithImage builds.
Entity image = new Entity(StringResolver.ResolveString(2245));
image[StringResolver.ResolveString(388)] = (StringResolver.ResolveString(479));
image[StringResolver.ResolveString(4960)] = seriesId;
image[StringResolver.ResolveString(2192)] = (new EntityReference(StringResolver.ResolveString(3154), secondStepId));
image[StringResolver.ResolveString(4981)] = (StringResolver.ResolveString(479));
image[StringResolver.ResolveString(4492)] = (new BooleanManagedProperty(true));
image[StringResolver.ResolveString(5004)] = (new OptionSetValue(0));
image[StringResolver.ResolveString(5023)] = (StringResolver.ResolveString(126));
service.Create(image);
}
}

/// <summary>
/// Adds one element, carrying the field name and five counter settings as attributes, under the
/// root of a series' stored XML and saves it. It returns the resolved success string that callers
/// compare against. A null retrieve result returns a different string, which callers treat as
/// failure and throw on.
/// </summary>
private static string AppendSeriesNode(IOrganizationService service, Guid seriesId, string fieldName, bool rollover, string seed, int counterLength, string counterFill, Guid ownerId)
{
try {
Entity series = service.Retrieve(StringResolver.ResolveString(3045), seriesId, new Microsoft.Xrm.Sdk.Query.ColumnSet(new string[]{StringResolver.ResolveString(3118)}));
if ((series == null)) {
return StringResolver.ResolveString(3143);
}
// Retrieve asked only for the XML column, and that attribute must be present on the result or the
// indexer throws.
string xml = series.Attributes[StringResolver.ResolveString(3118)].ToString();
XmlDocument document = new XmlDocument();
document.LoadXml(xml);
XmlElement element = document.CreateElement(StringResolver.ResolveString(5062));
XmlNode attribute = document.CreateNode(XmlNodeType.Attribute, StringResolver.ResolveString(388), null);
attribute.Value = fieldName;
element.Attributes.SetNamedItem(attribute);
// AppendChild is repeated after each attribute, but appending a node already in the tree moves it.
// The root therefore ends with a single new element holding all six attributes.
document.DocumentElement.AppendChild(element);
attribute = document.CreateNode(XmlNodeType.Attribute, StringResolver.ResolveString(397), null);
attribute.Value = seed;
 element.Attributes.SetNamedItem(attribute);
document.DocumentElement.AppendChild(element);
attribute = document.CreateNode(XmlNodeType.Attribute, StringResolver.ResolveString(555), null);
// Values use .NET formatting: rollover gives "True" or "False", counterLength is decimal such as
// "5", and ownerId is the hyphenated 36-character Guid form.
attribute.Value = rollover.ToString();
element.Attributes.SetNamedItem(attribute);
document.DocumentElement.AppendChild(element);
attribute = document.CreateNode(XmlNodeType.Attribute, StringResolver.ResolveString(443), null);
attribute.Value = counterLength.ToString();
element.Attributes.SetNamedItem(attribute);
document.DocumentElement.AppendChild(element);
attribute = document.CreateNode(XmlNodeType.Attribute, StringResolver.ResolveString(420), null);
attribute.Value = counterFill.ToString();
element.Attributes.SetNamedItem(attribute);
document.DocumentElement.AppendChild(element);
attribute = document.CreateNode(XmlNodeType.Attribute, StringResolver.ResolveString(363), null);
attribute.Value = ownerId.ToString();
element.Attributes.SetNamedItem(attribute);
document.DocumentElement.AppendChild(element);
// Only the root's OuterXml is stored, so anything outside the root element, such as an XML
// declaration, is not written back.
xml = document.DocumentElement.OuterXml;
series[StringResolver.ResolveString(3118)] = xml;
service.Update(series);
return StringResolver.ResolveString(1876);
}catch (System.Exception ex) {
throw new InvalidPluginExecutionException(ex.Message);
}
}

/// <summary>
/// Builds the series XML by string concatenation and creates the series record. The configuration value is
/// copied from the single configuration entry, and isStatic is always written as false.
/// </summary>
private static Guid CreateSeries(Entity target, IOrganizationService service, string seriesName, string fieldName, bool rollover, string seed, int counterLength, string counterFill, Guid ownerId)
{
bool isStatic = false;
// Exactly one configuration entry must exist or this throws. The query runs again on every call,
// so the second call in the create path can fail after the first series was already created.
EntityCollection configEntries = QueryHelper.RetrieveConfigEntries(service);
if (((configEntries.Entities.Count == 1) == false)) {
throw new InvalidPluginExecutionException(StringResolver.ResolveString(4068));
}
// The entry's value attribute must be present, and it is converted with ToString before being
// escaped into the XML.
string configValue = configEntries.Entities[0].Attributes[StringResolver.ResolveString(1355)].ToString();
Entity series = new Entity(StringResolver.ResolveString(3045));
// bool.ToString writes "True" or "False", and counterLength is written in decimal. The text
// values are escaped for XML.
series[StringResolver.ResolveString(3118)] = (StringResolver.ResolveString(4127) + SecurityElement.Escape(seriesName)
            + StringResolver.ResolveString(4172) + SecurityElement.Escape(configValue)
            + StringResolver.ResolveString(4191) + SecurityElement.Escape(fieldName)
            + StringResolver.ResolveString(4236) + isStatic.ToString()
            + StringResolver.ResolveString(6584) + rollover.ToString()
            + StringResolver.ResolveString(4265) + SecurityElement.Escape(seed)
            + StringResolver.ResolveString(4296) + counterLength
            + StringResolver.ResolveString(4327) + SecurityElement.Escape(counterFill)
            + StringResolver.ResolveString(4358) + ownerId.ToString() + StringResolver.ResolveString(4393));
// Returns the new series id, which callers store in step references.
return service.Create(series);
}

/// <summary>
/// Creates a fresh series plus one step and its image, mirroring the second step of the create path
/// in Sync. The step name uses the same prefix and references the new series, but it stores the
/// given seriesId rather than the new one.
/// </summary>
private static void CreateStepWithImage(Entity target, IOrganizationService service, string seriesName, string fieldName, bool rollover, string seed, int counterLength, string counterFill, Guid ownerId, Guid firstMessageId, Guid defaultEntryId, Guid messageId, Guid filterId, Guid seriesId)
{
Guid newSeriesId = CreateSeries(target, service, seriesName, fieldName, rollover, seed, counterLength, counterFill, ownerId);
Entity step = new Entity(StringResolver.ResolveString(3154));
step[StringResolver.ResolveString(4428)] = false;
step[StringResolver.ResolveString(4459)] = (new OptionSetValue(1));
step[StringResolver.ResolveString(4492)] = (new BooleanManagedProperty(true));
step[StringResolver.ResolveString(4521)] = (new BooleanManagedProperty(false));
step[StringResolver.ResolveString(4538)] = (new OptionSetValue(0));
step[StringResolver.ResolveString(388)] = (StringResolver.ResolveString(4547) + seriesName);
step[StringResolver.ResolveString(4739)] = (new EntityReference(StringResolver.ResolveString(4764), defaultEntryId));
step[StringResolver.ResolveString(4785)] = (10);
step[StringResolver.ResolveString(4794)] = (new EntityReference(StringResolver.ResolveString(4819), messageId));
step[StringResolver.ResolveString(4840)] = (new OptionSetValue(20));
step[StringResolver.ResolveString(4851)] = (new OptionSetValue(0));
step[StringResolver.ResolveString(4890)] = (new EntityReference(StringResolver.ResolveString(4927), filterId));
step[StringResolver.ResolveString(1799)] = (new EntityReference(StringResolver.ResolveString(3045), newSeriesId));
step[StringResolver.ResolveString(4960)] = seriesId;
// The id returned by Create links the image to this step.
Guid stepId = service.Create(step);
Entity image = new Entity(StringResolver.ResolveString(2245));
image[StringResolver.ResolveString(388)] = (StringResolver.ResolveString(479));
image[StringResolver.ResolveString(4960)] = seriesId;
image[StringResolver.ResolveString(2192)] = (new EntityReference(StringResolver.ResolveString(3154), stepId));
image[StringResolver.ResolveString(4981)] = (StringResolver.ResolveString(479));
image[StringResolver.ResolveString(4492)] = (new BooleanManagedProperty(true));
image[StringResolver.ResolveString(5004)] = (new OptionSetValue(0));
image[StringResolver.ResolveString(5023)] = (StringResolver.ResolveString(126));
service.Create(image);
}
}
}
