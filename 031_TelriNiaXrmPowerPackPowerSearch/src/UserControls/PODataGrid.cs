namespace TelriNia.Xrm.PowerPack.PowerSearch.UserControls
{
    /// <summary>
    /// The search template's result grid: the CRM grid of TelriNia.Prirator.CRM.UserControls (its jump bar, pages and
    /// page size), with its default style.
    /// </summary>
    public class PODataGrid : TelriNia.Prirator.CRM.UserControls.PODataGrid
    {
    }
}
