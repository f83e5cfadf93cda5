<%@ Page Language="C#" %>
<%@ Import Namespace="System.Reflection" %>
<%@ Import Namespace="System.Web.UI.WebControls.WebParts" %>
<%@ Register Assembly="edu.fensania.cyvetia.auth.FBAAdmin" Namespace="edu.fensania.cyvetia.auth.FBAAdmin" TagPrefix="FBAAdmin" %>
<%-- Stand-in for a SharePoint web-part page: the page of the SharePoint site stand-in that hosts the two Security admin web parts. --%>
<script runat="server">
    // SharePoint renders web parts in the chrome of its zones. Mono's WebPart cannot render its own frame (reading its
    // Direction throws NotImplementedException), so each zone here renders the contents of its web parts.
    protected void Page_Load(object sender, EventArgs e)
    {
        FBAProcessSingleUserZone.SetRenderMethodDelegate(RenderWebParts);
        FBAProcessAllUsersZone.SetRenderMethodDelegate(RenderWebParts);
    }

    private static void RenderWebParts(HtmlTextWriter writer, Control zone)
    {
        MethodInfo renderContents = typeof(WebControl).GetMethod("RenderContents", BindingFlags.Instance | BindingFlags.NonPublic);
        foreach (Control part in zone.Controls)
        {
            if (part is WebPart)
            {
                renderContents.Invoke(part, new object[] { writer });
            }
        }
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>Security administration</title>
</head>
<body>
    <form id="WebPartPageForm" runat="server">
        <div id="FBAProcessSingleUserZone" runat="server"><FBAAdmin:FBAProcessSingleUser ID="FBAProcessSingleUserWebPart" runat="server" /></div>
        <div id="FBAProcessAllUsersZone" runat="server"><FBAAdmin:FBAProcessAllUsers ID="FBAProcessAllUsersWebPart" runat="server" /></div>
    </form>
</body>
</html>
