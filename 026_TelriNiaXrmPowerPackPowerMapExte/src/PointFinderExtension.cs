using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

using TelriNia.Xrm.Client.Services;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.EventFramework;

namespace TelriNia.Xrm.PowerPack.PowerMap.Extensions
{
    /// <summary>
    /// This class returns the points within a given radius of Maps V2 views
    /// </summary>
    [DataContract]
    public class PointFinderExtension : DrariVan
    {
        /// <summary>
        /// This enum stores the various state conditions of the PointFinderExtension class instance.
        /// </summary>
        protected enum PointFinderState
        {
            /// <summary>
            /// The initial state for instances of this class before the Execute method is called.
            /// </summary>
            ready,

            /// <summary>
            /// The success state for an instance of this class successfully returning points
            /// </summary>
            success,

            /// <summary>
            /// The error state for an instance of this class failing to return points
            /// </summary>
            error
        }

        // the state of this class
        protected PointFinderState m_state = PointFinderState.ready;

        // the PowerMap points
        protected List<PointInfo> m_lstPoints = new List<PointInfo>();

        // no points were found message
        protected string m_strErrorMessage = null;

        /// <summary>
        /// Gets a value indicating whether the <see cref="PointFinderExtension" /> retrieved points successfully.
        /// </summary>
        /// <value><see langword="true" /> if status is successful; otherwise, <see langword="false" />.</value>
        [DataMember]
        public bool Success { get { return m_state == PointFinderState.success; } set { } }

        /// <summary>
        /// Gets the points.
        /// </summary>
        /// <value>The points.</value>
        [DataMember]
        public List<PointInfo> Points { get { return m_lstPoints; } set { } }

        /// <summary>
        /// Gets the status message.
        /// </summary>
        /// <value>The status message.</value>
        [DataMember]
        public string ErrorMessage { get { return m_strErrorMessage; } set{} }


        #region DrariVan Member Functions

        /// <summary>
        /// The methods to called when the extension is executed.
        /// </summary>
        /// <param name="strInput">The string parameter passed into the method.</param>
        /// <param name="pvdr">The service provider available to the extension.</param>
        /// <param name="svc">The organization service available to the extension.</param>
        /// <returns>A <see cref="String" /> value to be returned from the handler.</returns>
        public override string Execute(String strInput, IServiceProvider pvdr, IOrganizationService svc)
        {
            // Every failure, including a licence failure, is caught below and reported through
            // Success and ErrorMessage rather than thrown, so the caller always gets JSON.
            try
            {
                // throws an exception if the specified license is not available within CRM associated with the specified service.
                TelriNia.Xrm.PowerPack.Registration.LicenseKeyStatus.ConfirmRegistration(AddOnInfo.LicenseConfigEntityInfo, AddOnInfo.FeatureCode, pvdr); 

                // get the individual pairs
                string[] arrAttPairs = strInput.Split('&');

                // iterate over the values
                Dictionary<string, string> dctValues = arrAttPairs.Select(strPair => strPair.Split('=')).
                    ToDictionary(arrPair => arrPair[0], arrPair => arrPair[1]);

                // get the latitude
                double dLatitude = 0;

                // Input has the form key=value joined by '&'. A pair with no '=' makes arrPair[1]
                // fail, and a repeated key makes ToDictionary throw; both are reported as
                // unexpected errors. Values are not URL-decoded.
                if (!dctValues.ContainsKey(IMapsExtensionConstants.LATITUDE) ||
                    !Double.TryParse(dctValues[IMapsExtensionConstants.LATITUDE], 
                        NumberStyles.Float | NumberStyles.AllowThousands, 
                        NumberFormatInfo.InvariantInfo, out dLatitude)) 
                {
                    // throw an exception indicating missing input
                    throw new DrariVanException(IMapsExtensionConstants.MISSING_MSG + "Latitude");
                }

                // get the longitude
                double dLongitude = 0;

                // The invariant culture is used, so the decimal separator is always '.', and ','
                // is accepted as a thousands separator; "1,5" therefore parses as 15.
                if (!dctValues.ContainsKey(IMapsExtensionConstants.LONGITUDE) ||
                    !Double.TryParse(dctValues[IMapsExtensionConstants.LONGITUDE], 
                        NumberStyles.Float | NumberStyles.AllowThousands, 
                        NumberFormatInfo.InvariantInfo, out dLongitude))
                {
                    // throw an exception indicating missing input
                    throw new DrariVanException(IMapsExtensionConstants.MISSING_MSG + "Longitude");
                }
                
                // get the radius in miles (defaults to 5)
                double dRadius = 5;

                // A missing or unparseable radius falls back to 5 miles instead of failing. A
                // negative or zero radius parses and is used as given.
                if (!dctValues.ContainsKey(IMapsExtensionConstants.RADIUS) ||
                    !Double.TryParse(dctValues[IMapsExtensionConstants.RADIUS],
                        NumberStyles.Float | NumberStyles.AllowThousands, 
                        NumberFormatInfo.InvariantInfo, out dRadius))
                {
                    // reset to the default
                    dRadius = 5;                    
                }

                // get the mapping configuration id to resolve the default query for the configuration
                Guid idView = Guid.Empty;

                // The view id is required, unlike the radius; a missing id and a malformed id
                // produce different error messages.
                if (!dctValues.ContainsKey(IMapsExtensionConstants.VIEW_ID))
                {
                    // throw an exception indicating missing input
                    throw new DrariVanException(IMapsExtensionConstants.MISSING_VIEW_ERROR);
                }

                // Guid.TryParse sets idView to Guid.Empty on failure, but an exception is thrown
                // before that value is ever used.
                if (!Guid.TryParse(dctValues[IMapsExtensionConstants.VIEW_ID], out idView))
                {
                    // throw an exception indicating missing input
                    throw new DrariVanException(IMapsExtensionConstants.PARSE_VIEW_ERROR);
                }
                
                // get the matching addressess
                GetPoints(dLatitude, dLongitude, dRadius, idView, svc);                

                // set the state to success
                m_state = PointFinderState.success;
            }
            catch (DrariVanException pex)
            {
                // save the error message
                m_strErrorMessage = pex.Message;

                // set the state to error
                m_state = PointFinderState.error;
            }
            catch (Exception ex)
            {
                // get the error message
                m_strErrorMessage = IMapsExtensionConstants.UNEXPECTED_ERROR + ex.GetType().FullName + ": " + ex.Message;

                // set the state to error
                m_state = PointFinderState.error;
            }

            // return the final state of the class
            return ToJSONString();
        }

        /// <summary>
        /// Gets the points within the given radius of the current location.
        /// </summary>
        /// <param name="dLatitude">The latitude of the current view center.</param>
        /// <param name="dLongitude">The longitude of the current view center.</param>
        /// <param name="dRadius">The radius to search.</param>
        /// <param name="idView">The <see cref="savedquery" /> on which to base the point search.</param>
        /// <param name="svc">The <see cref="IOrganizationService"/> to use when querying the CRM server.</param>
        protected void GetPoints(double dLatitude, double dLongitude, double dRadius, Guid idView, IOrganizationService svc)
        {
            // find the bounding box
            double dLatBottom = 0;
            // These hold degrees.
            double dLatTop = 0;
            // Longitude bounds; a box near a pole comes back as the full range of -180 to 180.
            double dLonLeft = 0;
            // After this step the corners are passed, in the order bottom, top, left, right, into
            // the view's fetch XML.
            double dLonRight = 0;

            // calc the bounding box
            LatLonUtilities.GetBoundingBox(dLatitude, dLongitude, dRadius, ref dLatBottom, ref dLatTop, ref dLonLeft, ref dLonRight);

            // get the view information
            ViewInfo vinInfo = ViewInfo.GetViewInfo(idView, svc);

            // get the fetch xml
            string strFetchXml = vinInfo.GetFetchXml(dLatBottom, dLatTop, dLonLeft, dLonRight, svc);

            // the columns information
            List<ColumnInfo> lstColumns = vinInfo.GetColumns();

            // the email address fields
            List<EmailFieldInfo> lstEmailFields = vinInfo.GetEmailFields();            

            // create a fetch query expression
            FetchExpression qexQuery = new FetchExpression(strFetchXml);

            // get the matching addresses
            EntityCollection conAddresses = svc.RetrieveMultiple(qexQuery);

            // loop through the user's addresses
            foreach (Entity entAddress in conAddresses.Entities)
            {
                // create a new match class
                PointInfo mchMatch = new PointInfo(entAddress, lstColumns, vinInfo.LatitudeField, vinInfo.LongitudeField, lstEmailFields);

                // save the result
                m_lstPoints.Add(mchMatch);
            }

            // fill in the miles to center member
            LatLonUtilities.CalculateHaversineDistances(m_lstPoints, dLatitude, dLongitude);

            // remove any points that are further away than the radius
            m_lstPoints.RemoveAll(pinPoint => pinPoint.DistanceToCenter > dRadius);
            
            // sort the list
            m_lstPoints.Sort();
        }

        #endregion // DrariVan Member Functions
    }    
}
