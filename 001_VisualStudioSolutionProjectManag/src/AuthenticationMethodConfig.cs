/*
 * Plain holder for the settings of one authentication method, exposed as public fields with no
 * checks. The nine-argument constructor copies each argument straight into its matching field, so
 * argument order must match the field meanings; the parameterless constructor leaves every field
 * null for callers to fill one by one.
 */
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Resources;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Web.Services.Protocols;
using System.Web.Security;
using System.Net.Mail;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace edu.fensania.cyvetia.auth
{
    public class AuthenticationMethodConfig
    {
        public string _classTypeName;
        public string _activeDirectoryBindPath;
        public string _domainName;
        public string _membershipProviderName;
        public string _displayName;
        public string _id;
        public string _authorizationMethodClassTypeName;
        public string _loginHelpContent;
        /// <summary>
        /// Holds the caller's collection object itself, so later changes to that list show up
        /// through this field.
        /// </summary>
        public AuthenticationApplicationCollection _authenticationApplicationCollection;

        public AuthenticationMethodConfig(string classTypeName, string activeDirectoryBindPath, string domainName, string membershipProviderName, string displayName, string id, string authorizationMethodClassTypeName, string loginHelpContent, AuthenticationApplicationCollection authenticationApplicationCollection)
        {  
            this._classTypeName = classTypeName;
            this._activeDirectoryBindPath = activeDirectoryBindPath;
            this._domainName = domainName;
            this._membershipProviderName = membershipProviderName;
            this._displayName = displayName;
            this._id = id;
            this._authorizationMethodClassTypeName = authorizationMethodClassTypeName;
            this._loginHelpContent = loginHelpContent;
            this._authenticationApplicationCollection = authenticationApplicationCollection;
        }

        /// <summary>
        /// Every field, including the application collection, stays null until assigned.
        /// </summary>
        public AuthenticationMethodConfig()
        {

        }
    }
}
