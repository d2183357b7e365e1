using System.Runtime.Serialization;

/// <summary>
/// Serializable summary of a publisher; only members marked DataMember are written, and each is a
/// string, so ExpiresIn travels already formatted.
/// </summary>
[DataContract()]
public class PublisherJSON
{
    private string _alias;
    /// <summary>
    /// Gets or sets the Alias of Publisher
    /// </summary>
    [DataMember()]
    public string Alias
    {
        get { return _alias; }
        set { _alias = value; }
    }

    private string _media;
    /// <summary>
    /// Gets or sets the Media name of Publisher
    /// </summary>
    [DataMember]
    public string Media
    {
        get { return _media; }
        set { _media = value; }
    }
    private string _expiresIn;
    /// <summary>
    /// Gets or sets the ExpiresIn of Publisher
    /// </summary>
    [DataMember]
    public string ExpiresIn
    {
        get { return _expiresIn; }
        set { _expiresIn = value; }
    }
    private string _publisherId;
    /// <summary>
    /// Gets or sets the Id of Publisher
    /// </summary>
    [DataMember]
    public string PublisherId
    {
        get { return _publisherId; }
        set { _publisherId = value; }
    }
}
