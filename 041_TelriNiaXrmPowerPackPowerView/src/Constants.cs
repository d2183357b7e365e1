namespace TelriNia.Xrm.PowerPack.PowerView
{
    /// <summary>
    /// Messages the main page knows by their text.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Raised as an error when the screen is to (re)load: the page fetches the reading pane's
        /// configuration and initializes the view model, without showing the message.
        /// </summary>
        public const string MESSAGE_INIT_FAILED = "PowerView is not initialized";
    }
}
