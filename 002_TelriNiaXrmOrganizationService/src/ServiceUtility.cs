using System;
using System.ServiceModel;
using System.Text;
using System.Windows.Browser;

namespace TelriNia.Xrm.OrganizationService
{
/// <summary>
/// Reaches the organization service of the CRM server whose page hosts the screen.
/// </summary>
public static class ServiceUtility
{
    /// <summary>
    /// The organization's address on the server (Xrm.Page.context.getServerUrl() of the host page), or null when
    /// the page holds no CRM context.
    /// </summary>
    public static Uri GetServerBaseUrl()
    {
        ScriptObject context = GetContext();
        string serverUrl = context == null ? null : context.Invoke("getServerUrl") as string;
        return string.IsNullOrEmpty(serverUrl) ? null : new Uri(serverUrl, UriKind.Absolute);
    }

    public static Uri CombineUrl(Uri baseValue, string value)
    {
        if (baseValue == null)
        {
            return new Uri(value, UriKind.RelativeOrAbsolute);
        }
        return new Uri(baseValue.AbsoluteUri.TrimEnd('/') + "/" + value.TrimStart('/'), UriKind.Absolute);
    }

    /// <summary>
    /// Puts the organization's unique name in front of a server-relative address.
    /// </summary>
    public static string PrependOrgName(string url)
    {
        ScriptObject context = GetContext();
        string organizationName = context == null ? null : context.Invoke("getOrgUniqueName") as string;
        return string.IsNullOrEmpty(organizationName) ? url : "/" + organizationName + "/" + url.TrimStart('/');
    }

    public static IOrganizationService GetSoapService()
    {
        Uri serviceUrl = CombineUrl(GetServerBaseUrl(), "XRMServices/2011/Organization.svc/web");
        if (!serviceUrl.IsAbsoluteUri)
        {
            throw new InvalidOperationException("The page holds no CRM context: the organization service's address is unknown.");
        }
        BasicHttpBinding binding = new BasicHttpBinding(serviceUrl.Scheme == Uri.UriSchemeHttps ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None);
        binding.MaxReceivedMessageSize = int.MaxValue;
        binding.MaxBufferSize = int.MaxValue;
        return new ChannelFactory<IOrganizationService>(binding, new EndpointAddress(serviceUrl)).CreateChannel();
    }

    /// <summary>
    /// The messages of an exception and its inner exceptions, with the server's fault where there is one.
    /// </summary>
    public static string ConvertToString(Exception exception)
    {
        StringBuilder text = new StringBuilder();
        for (Exception current = exception; current != null; current = current.InnerException)
        {
            FaultException<OrganizationServiceFault> fault = current as FaultException<OrganizationServiceFault>;
            for (OrganizationServiceFault detail = fault == null ? null : fault.Detail; detail != null; detail = detail.InnerFault)
            {
                text.AppendLine(detail.Message + " (error code " + detail.ErrorCode + ")");
                if (!string.IsNullOrEmpty(detail.TraceText))
                {
                    text.AppendLine(detail.TraceText);
                }
            }
            if (fault == null)
            {
                text.AppendLine(current.Message);
            }
        }
        return text.ToString().TrimEnd();
    }

    private static ScriptObject GetContext()
    {
        ScriptObject xrm = HtmlPage.Window.GetProperty("Xrm") as ScriptObject;
        ScriptObject page = xrm == null ? null : xrm.GetProperty("Page") as ScriptObject;
        return page == null ? null : page.GetProperty("context") as ScriptObject;
    }
}
}
