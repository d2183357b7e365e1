namespace TelriNia.Xrm.PowerPack.ReadingPane
{
    /// <summary>
    /// The record the reading pane shows: the server's reading pane Record (ObjectId, Subject, Regarding, Labels,
    /// Body), filled on the screen side by ReadingPaneViewModel.
    /// </summary>
    public class ReadingPaneRecord : Record
    {
    }
}
