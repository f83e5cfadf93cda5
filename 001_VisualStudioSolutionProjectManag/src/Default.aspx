<%@ Page Language="C#" Inherits="edu.fensania.cyvetia.auth.AuthClientUtil" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>Security</title>
</head>
<body>
    <p>User: <span id="UserName"><%= Server.HtmlEncode(getAuthenticatedUser().userName) %></span></p>
    <p>Membership provider: <span id="MembershipProvider"><%= getSelectedMembershipProvider().Name %></span></p>
    <p>Role provider: <span id="RoleProvider"><%= getSelectedRoleProvider().Name %></span></p>
    <p>Profile: <span id="Profile"><%= Server.HtmlEncode(String.Join(" | ", new string[] { (string)Context.Profile["FirstName"], (string)Context.Profile["LastName"], (string)Context.Profile["PreferredName"], (string)Context.Profile["WorkEmail"] })) %></span></p>
    <p>Roles of <span id="Identity"><%= Server.HtmlEncode(User.Identity.Name) %></span>: <span id="Roles"><%= Server.HtmlEncode(String.Join(", ", getSelectedRoleProvider().GetRolesForUser(User.Identity.Name))) %></span></p>
</body>
</html>
