using System;

using System.Security.Cryptography;

/// <summary>
/// Holds one publisher's stored credentials and expiry as a plain in-memory object; it carries no
/// serialization attributes and does no validation.
/// </summary>
public class Publisher
{
    private string _accessToken;
    /// <summary>
    /// Gets or sets the AccessToken of Publisher
    /// </summary>
    public string AccessToken
    {
        get { return _accessToken; }
        set { _accessToken = value; }
    }

    private string _accessSecret;
    /// <summary>
    /// Gets or sets the AccessSecret of Publisher
    /// </summary>
    public string AccessSecret
    {
        get { return _accessSecret; }
        set { _accessSecret = value; }
    }

    private string _media;
    /// <summary>
    /// Gets or sets the Media of Publisher
    /// </summary>
    public string Media
    {
        get { return _media; }
        set { _media = value; }
    }

    /// <summary>
    /// A DateTime, unlike the string ExpiresIn on PublisherJSON, so any conversion between the two
    /// happens outside these classes.
    /// </summary>
    private DateTime _expiresIn;
    /// <summary>
    /// Gets or sets the ExpiresIn of Publisher
    /// </summary>
    public DateTime ExpiresIn
    {
        get { return _expiresIn; }
        set { _expiresIn = value; }
    }

    private string _twitterId;
    /// <summary>
    /// Gets or sets the Twitter Id of Publisher
    /// </summary>
    public string TwitterId
    {
        get { return _twitterId; }
        set { _twitterId = value; }
    }
}
