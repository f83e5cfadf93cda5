// Stand-in for SharePoint's Microsoft.SharePoint.SPContext and SPWeb (SharePoint cannot be had here):
// the web of the current request is the web application that serves it.
using System;
using System.Web;

namespace Microsoft.SharePoint
{
    public sealed class SPContext
    {
        private SPWeb web;

        private SPContext(SPWeb web)
        {
            this.web = web;
        }

        public static SPContext Current
        {
            get
            {
                HttpContext context = HttpContext.Current;
                return context == null ? null : new SPContext(WebControls.SPControl.GetContextWeb(context));
            }
        }

        public SPWeb Web
        {
            get { return this.web; }
        }
    }

    public class SPWeb
    {
        private string url;

        internal SPWeb(string url)
        {
            this.url = url;
        }

        /// <summary>The absolute URL of the web, without a trailing slash.</summary>
        public string Url
        {
            get { return this.url; }
        }
    }
}
