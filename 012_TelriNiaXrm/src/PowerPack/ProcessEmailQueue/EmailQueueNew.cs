namespace PowerPack.ProcessEmailQueue
{
    /// <summary>
    /// The queue record an email is being processed from: its row id (the email's id, from
    /// poa_name), the logical name of the email's parent entity and its queue type.
    /// </summary>
    public class EmailQueueNew
    {
        public string RowID { get; set; }
        public string ParentLogicalName { get; set; }
        public int ProcessingStatus { get; set; }
    }
}
