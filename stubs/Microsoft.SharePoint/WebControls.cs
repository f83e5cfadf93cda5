// Stand-in for SharePoint's Microsoft.SharePoint.WebControls (SharePoint cannot be had here):
// the _layouts page base class and the context web lookup.
using System;
using System.Web;
using System.Web.UI;

namespace Microsoft.SharePoint.WebControls
{
    public class UnsecuredLayoutsPageBase : Page
    {
        protected virtual bool AllowAnonymousAccess
        {
            get { return false; }
        }

        protected virtual bool AllowNullWeb
        {
            get { return false; }
        }
    }

    public class SPControl : Control
    {
        public static SPWeb GetContextWeb(HttpContext context)
        {
            if (context == null)
            {
                return null;
            }
            HttpRequest request = context.Request;
            return new SPWeb((request.Url.GetLeftPart(UriPartial.Authority) + request.ApplicationPath).TrimEnd('/'));
        }
    }
}
