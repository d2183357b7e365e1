/*
 * Holds data shaped like Twitter message JSON, with property names kept in the wire's snake_case
 * spelling. A TwitterMessages object links two TwitterUser objects and a TwitterEntities object,
 * which in turn holds lists of TwitterUrl and TwitterMedia. The timestamp stays a raw string, and
 * created_at_dt turns it into a DateTime on each read through the ParseDateTime extension, which
 * cuts fixed-width pieces out of the string. OperationResponse<T> wraps any payload with a success
 * flag and an error text. PowerSocialCleanupExtension only hands two fixed name lists to its base
 * class.
 */
using System;
using System.Collections.Generic;


namespace TelriNia.Xrm.PowerPack.PowerSocial
{
    /// <summary>
    /// One message record. Every property is a plain get/set over its own field, with no validation
    /// or defaults beyond the type's zero value.
    /// </summary>
    public class TwitterMessages
    {
        private long _id;
        public long id
        {
            get { return _id; }
            set { _id = value; }
        }

        private string _id_str;
        public string id_str
        {
            get { return _id_str; }
            set { _id_str = value; }
        }

        private string _text;
        public string text
        {
            get { return _text; }
            set { _text = value; }
        }

        private long _sender_id;
        public long sender_id
        {
            get { return _sender_id; }
            set { _sender_id = value; }
        }

        private string _sender_id_str;
        public string sender_id_str
        {
            get { return _sender_id_str; }
            set { _sender_id_str = value; }
        }

        private string _sender_screen_name;
        public string sender_screen_name
        {
            get { return _sender_screen_name; }
            set { _sender_screen_name = value; }
        }

        private long _recipient_id;
        public long recipient_id
        {
            get { return _recipient_id; }
            set { _recipient_id = value; }
        }

        private string _recipient_id_str;
        public string recipient_id_str
        {
            get { return _recipient_id_str; }
            set { _recipient_id_str = value; }
        }

        private string _recepient_screen_name;
        public string recipient_screen_name
        {
            get { return _recepient_screen_name; }
            set { _recepient_screen_name = value; }
        }

        /// <summary>
        /// Kept exactly as received, so it can be written back out unchanged; only created_at_dt
        /// interprets it.
        /// </summary>
        private string _created_at;
        /// <summary>
        /// Holds the json representation of datetime
        /// </summary>
        public string created_at
        {
            get { return _created_at; }
            set { _created_at = value; }
        }

        private string _message_direction;
        public string message_direction
        {
            get { return _message_direction; }
            set { _message_direction = value; }
        }

        /// <summary>
        /// Computed on demand rather than stored, so it always reflects the current created_at
        /// string.
        /// </summary>
        public DateTime created_at_dt
        {
            get 
            { 
                // The string is parsed again on every read; a null or too-short created_at makes
                // this getter throw instead of returning a default.
                return _created_at.ParseDateTime();
            }
            // Assigning to this property changes no state: the value is discarded, and created_at
            // is only parsed, so the assignment can still throw if that string is not parseable.
            set
            {
                // this one is not required
                DateTime date = this.created_at.ParseDateTime();
            }
        }

        /// <summary>
        /// Sender and recipient stay null unless the source supplies them as nested objects.
        /// </summary>
        private TwitterUser _sender;
        public TwitterUser sender
        {
            get { return _sender; }
            set { _sender = value; }
        }

        private TwitterUser _recipient;
        public TwitterUser recipient
        {
            get { return _recipient; }
            set { _recipient = value; }
        }


        private TwitterEntities _entities;
        public TwitterEntities entities
        {
            get { return _entities; }
            set { _entities = value; }
        }
        
    }

    /// <summary>
    /// Extension class to convert javascript JSON encoded date strings to local time.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Parses the json encoded date string to a valid .NET DateTime object
        /// </summary>
        public static DateTime ParseDateTime(this string date)
        {
            // The offsets assume a fixed 30-character layout such as "Wed Aug 27 13:08:45 +0000
            // 2008", which gives dayOfWeek "Wed", month "Aug", dayOfMonth "27", time "13:08:45"
            // (the trailing space is trimmed), timezone "+0000" and year "2008". A shorter string
            // throws ArgumentOutOfRangeException at the first substring that runs past its end.
            string dayOfWeek = date.Substring(0, 3).Trim();
            string month = date.Substring(4, 3).Trim();
            string dayOfMonth = date.Substring(8, 2).Trim();
            string time = date.Substring(11, 9).Trim();
            string timezone = date.Substring(20, 5).Trim();
            // The five characters at offset 25 include the separating space, so Trim leaves just
            // the four-digit year.
            string year = date.Substring(25, 5).Trim();

            // Only day, month, year and time go into the rebuilt text, and " UTC" is always
            // appended; the example becomes "27 Aug, 2008 13:08:45.0000 UTC". The extracted
            // dayOfWeek and timezone strings are not used.
            string strDate = String.Format("{0} {1}, {2} {3}.0000 UTC", dayOfMonth, month, year, time);
            // Any text DateTime.Parse cannot read raises FormatException to the caller, with no
            // fallback value.
            return DateTime.Parse(strDate);
        }
    }

    /// <summary>
    /// Holds the twitter user profile information like screen name, number of followers, replies, retweets etc
    /// </summary>
    public class TwitterUser
    {
        /// <summary>
        /// Profile of one account. Counts default to 0 and flags to false when the source leaves
        /// them out, so a missing value and a real zero look the same.
        /// </summary>
        private long _id;
        public long id
        {
            get { return _id; }
            set { _id = value; }
        }

        private string _id_str;
        public string id_str
        {
            get { return _id_str; }
            set { _id_str = value; }
        }

        private string _name;
        public string name
        {
            get { return _name; }
            set { _name = value; }
        }

        private string _screen_name;
        public string screen_name
        {
            get { return _screen_name; }
            set { _screen_name = value; }
        }

        private string _location;
        public string location
        {
            get { return _location; }
            set { _location = value; }
        }

        private string _description;
        public string description
        {
            get { return _description; }
            set { _description = value; }
        }

        private string _url;
        public string url
        {
            get { return _url; }
            set { _url = value; }
        }

        private int _followers_count;
        public int followers_count
        {
            get { return _followers_count; }
            set { _followers_count = value; }
        }

        private int _friends_count;
        public int friends_count
        {
            get { return _friends_count; }
            set { _friends_count = value; }
        }

        private int _listed_count;
        public int listed_count
        {
            get { return _listed_count; }
            set { _listed_count = value; }
        }

        /// <summary>
        /// Unlike TwitterMessages, this class offers no parsed companion, so callers who need a
        /// DateTime must call ParseDateTime on it themselves.
        /// </summary>
        private string _created_at;
        public string created_at
        {
            get { return _created_at; }
            set { _created_at = value; }
        }

        private int _favourites_count;
        public int favourites_count
        {
            get { return _favourites_count; }
            set { _favourites_count = value; }
        }

        private bool _geo_enabled;
        public bool geo_enabled
        {
            get { return _geo_enabled; }
            set { _geo_enabled = value; }
        }

        private bool _verified;
        public bool verified
        {
            get { return _verified; }
            set { _verified = value; }
        }

        private int _statuses_count;
        public int statuses_count
        {
            get { return _statuses_count; }
            set { _statuses_count = value; }
        }

        private string _profile_background_image_url;
        public string profile_background_image_url
        {
            get { return _profile_background_image_url; }
            set { _profile_background_image_url = value; }
        }

        private string _profile_background_image_url_https;
        public string profile_background_image_url_https
        {
            get { return _profile_background_image_url_https; }
            set { _profile_background_image_url_https = value; }
        }

        private string _profile_image_url;
        public string profile_image_url
        {
            get { return _profile_image_url; }
            set { _profile_image_url = value; }
        }

        private string _profile_image_url_https;
        public string profile_image_url_https
        {
            get { return _profile_image_url_https; }
            set { _profile_image_url_https = value; }
        }
    }

    /// <summary>
    /// Will hold information related with URL media images
    /// </summary>
    public class TwitterEntities
    {
        /// <summary>
        /// Neither list is created here, so both stay null until assigned; code that enumerates
        /// them must check for null first.
        /// </summary>
        private List<TwitterUrl> _urls;
        public List<TwitterUrl> urls
        {
            get { return _urls; }
            set { _urls = value; }
        }

        /// <summary>
        /// Same rule as urls: null is possible and different from an empty list.
        /// </summary>
        private List<TwitterMedia> _media;
        public List<TwitterMedia> media
        {
            get { return _media; }
            set { _media = value; }
        }
    }

    /// <summary>
    /// Holds information related with twitter media
    /// </summary>
    public class TwitterMedia
    {
        /// <summary>
        /// The identifier is held both as a long and as a string; each property is set on its own,
        /// and nothing keeps the two in step.
        /// </summary>
        private long _id;
        public long id
        {
            get { return _id; }
            set { _id = value; }
        }

        private string _id_str;
        public string id_str
        {
            get { return _id_str; }
            set { _id_str = value; }
        }

        private string _media_url;
        public string media_url
        {
            get { return _media_url; }
            set { _media_url = value; }
        }

        private string _media_url_https;
        public string media_url_https
        {
            get { return _media_url_https; }
            set { _media_url_https = value; }
        }

        private string _url;
        public string url
        {
            get { return _url; }
            set { _url = value; }
        }

        private string _display_url;
        public string display_url
        {
            get { return _display_url; }
            set { _display_url = value; }
        }

        private string _expanded_url;
        public string expanded_url
        {
            get { return _expanded_url; }
            set { _expanded_url = value; }
        }

        /// <summary>
        /// Free text with no check against a fixed set of values.
        /// </summary>
        private string _type;
        public string type
        {
            get { return _type; }
            set { _type = value; }
        }
    }

    /// <summary>
    /// Holds information related with Twitter Urls
    /// </summary>
    public class TwitterUrl
    {
        /// <summary>
        /// All three values are stored exactly as given, with nothing checked or derived.
        /// </summary>
        private string _url;
        public string url
        {
            get { return _url; }
            set { _url = value; }
        }

        private string _expanded_url;
        public string expanded_url
        {
            get { return _expanded_url; }
            set { _expanded_url = value; }
        }

        private string _display_url;
        public string display_url
        {
            get { return _display_url; }
            set { _display_url = value; }
        }
    }

    /// <summary>
    /// With DataContract applied, DataContractSerializer writes only the members marked DataMember,
    /// which are the three properties below.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class OperationResponse<T>
    {
        /// <summary>
        /// Success and ErrorMessage can be set only from inside this assembly, so outside code can
        /// read the outcome but not fake it; Success stays false until set.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool Success { get; internal set; }
        [System.Runtime.Serialization.DataMember]
        public string ErrorMessage { get; internal set; }

        /// <summary>
        /// Data has a public setter, unlike the two status fields, so any caller can fill in the
        /// payload.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public T Data { get; set; }
    }

    
    [System.Runtime.Serialization.DataContract()]
    public class PowerSocialCleanupExtension : TelriNia.Xrm.PowerPack.Configuration.CleanupExtensionBase
    {
        /// <summary>
        /// Both arrays are static, so every instance passes the same two array objects to the base
        /// class.
        /// </summary>
        private static readonly string[] _entityLogicalNames = new string[] { "pp_powersocialpost", "pp_twittermessagelog", "pp_twittererrorlog" };
        private static readonly string[] _configLogicalNames = new string[] { "pp_powersocialsetting", "pp_templatetoken", "pp_messagetemplate", "pp_templatecategory", "pp_templatesubcategory", "pp_twittertoken"};
        /// <summary>
        /// The base constructor gets entity names first and configuration names second; swapping
        /// them would hand each list to the other role in the base class.
        /// </summary>
        public PowerSocialCleanupExtension()
            : base(
                _entityLogicalNames

               , _configLogicalNames)
        {

        }
    }
}
