using detail = TelriNia.Xrm.PowerPack.PowerWebForm.Processes.Entities.PowerWebForm_Activity_Detail;

namespace TelriNia.Xrm.PowerPack.PowerWebForm.Entities
{
    /// <summary>
    /// The post detail entity under its logical name: 053's PowerWebForm_Activity_Detail.
    /// </summary>
    public static class ppfm_webformpostdetail
    {
        public const string EntityLogicalName = detail.EntityLogicalName;
        public const string PrimaryEntityAttribute = detail.Fields.FormFieldId;

        public static class Fields
        {
            public const string ppfm_name = detail.Fields.Name;
            public const string ppfm_Value = detail.Fields.Value;
        }
    }
}
