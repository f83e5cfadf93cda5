// Stand-in for SharePoint's Microsoft.SharePoint.WebPartPages.SPWebPartManager (SharePoint cannot be had here):
// the class resources of a bin-deployed web part assembly are served from /wpresources/<assembly name>.
using System;

namespace Microsoft.SharePoint.WebPartPages
{
    public class SPWebPartManager
    {
        public static string GetServerRelativeClassResourcePath(SPWeb web, Type type)
        {
            return "/wpresources/" + type.Assembly.GetName().Name;
        }
    }
}
