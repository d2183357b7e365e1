namespace TelriNia.Xrm.PowerPack.ReadingPane
{
    /// <summary>
    /// The view model of the configuration screen's SetupView (IMainViewModel.SetupViewModel); the screens make one
    /// and call none of its members.
    /// </summary>
    public class SetupViewModel
    {
    }
}
