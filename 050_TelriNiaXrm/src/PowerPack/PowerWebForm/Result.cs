namespace TelriNia.Xrm.PowerPack.PowerWebForm
{
    /// <summary>
    /// Represent result of a mapping action.
    /// </summary>
    /// <typeparam name="T">Type of object to map to.</typeparam>
    public class Result<T>
    {
        private bool m_Success;
        private string m_Message;
        private T m_Data;

        public Result()
        { }

        public bool Success
        {
            get { return m_Success; }
            set { m_Success = value; }
        }

        public string Message
        {
            get { return m_Message; }
            set { m_Message = value; }
        }

        public T Data
        {
            get { return m_Data; }
            set { m_Data = value; }
        }
    }
}
