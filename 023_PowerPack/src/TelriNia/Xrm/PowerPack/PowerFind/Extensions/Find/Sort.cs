namespace TelriNia.Xrm.PowerPack.PowerFind.Extensions.Find
{
    /// <summary>
    /// One sort column of a search: a generic column name and "asc" or "desc".
    /// </summary>
    public class Sort
    {
        public string ColumnName { get; set; }
        public string Direction { get; set; }
    }
}
