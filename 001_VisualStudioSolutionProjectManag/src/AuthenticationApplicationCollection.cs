using System.Collections.Generic;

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
    /// <summary>
    /// Strongly typed collection of authentication applications.
    /// </summary>
    public class AuthenticationApplicationCollection : List<AuthenticationApplication>
    {
        #region constructors
        /// <summary>
        /// Creates a new instance of the AuthenticationApplicationCollection class.
        /// </summary>
        public AuthenticationApplicationCollection()
        {

        }
        #endregion constructors

    }
}
