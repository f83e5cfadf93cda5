<%@ Page Language="C#" AutoEventWireup="true" Inherits="edu.fensania.cyvetia.auth.Login" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>Login</title>
</head>
<body>
    <form id="LoginForm" runat="server">
        <asp:Label ID="FailureText" runat="server" ForeColor="Red" />

        <asp:Panel ID="LoginTypeSelectionPanel" runat="server">
            <p>Choose how to log in:</p>
            <asp:Table ID="LoginTypeSelectionsTable" runat="server" />
        </asp:Panel>

        <asp:Panel ID="LoginFormPanel" runat="server">
            <p><asp:Label ID="UserNameLabel" runat="server" AssociatedControlID="UserName" Text="User name:" />
                <asp:TextBox ID="UserName" runat="server" /></p>
            <p><asp:Label ID="PasswordLabel" runat="server" AssociatedControlID="Password" Text="Password:" />
                <asp:TextBox ID="Password" runat="server" TextMode="Password" /></p>
            <p><asp:Button ID="LoginButton" runat="server" Text="Log In" />
                <asp:LinkButton ID="CancelLoginLinkButton" runat="server" Text="Cancel" CommandName="CancelLoginRequest" OnCommand="webControl_Command" /></p>
            <p><asp:LinkButton ID="LoginHelpLinkButton" runat="server" Text="Login help" CommandName="LoginHelpRequest" OnCommand="webControl_Command" />
                <asp:LinkButton ID="RegisterLinkButton" runat="server" Text="Register" CommandName="RegistrationRequest" OnCommand="webControl_Command" />
                <asp:LinkButton ID="PasswordRecoveryLinkButton" runat="server" Text="Forgot your password?" CommandName="PasswordRecoveryRequest" OnCommand="webControl_Command" /></p>
        </asp:Panel>

        <asp:Panel ID="RegisterFormPanel" runat="server">
            <p><asp:Label ID="RegisterUserNameLabel" runat="server" AssociatedControlID="RegisterUserName" Text="User name:" />
                <asp:TextBox ID="RegisterUserName" runat="server" /></p>
            <p><asp:Label ID="RegisterPasswordLabel" runat="server" AssociatedControlID="RegisterPassword" Text="Password:" />
                <asp:TextBox ID="RegisterPassword" runat="server" TextMode="Password" /></p>
            <p><asp:Label ID="RegisterEmailLabel" runat="server" AssociatedControlID="RegisterEmail" Text="E-mail:" />
                <asp:TextBox ID="RegisterEmail" runat="server" /></p>
            <p><asp:Label ID="RegisterQuestionLabel" runat="server" AssociatedControlID="RegisterQuestion" Text="Security question:" />
                <asp:TextBox ID="RegisterQuestion" runat="server" /></p>
            <p><asp:Label ID="RegisterAnswerLabel" runat="server" AssociatedControlID="RegisterAnswer" Text="Security answer:" />
                <asp:TextBox ID="RegisterAnswer" runat="server" /></p>
            <p><asp:Button ID="RegisterCreateUser" runat="server" Text="Create" CommandName="CreateUserRequest" OnCommand="webControl_Command" />
                <asp:LinkButton ID="CancelRegistrationLinkButton" runat="server" Text="Cancel" CommandName="CancelRegistrationRequest" OnCommand="webControl_Command" /></p>
        </asp:Panel>

        <asp:Panel ID="LoginHelpPanel" runat="server">
            <asp:Label ID="LoginHelpContentLabel" runat="server" />
        </asp:Panel>

        <asp:Panel ID="PasswordRecoveryPanel" runat="server">
            <asp:PasswordRecovery ID="LostPasswordRecovery" runat="server" />
        </asp:Panel>

        <p><asp:LinkButton ID="ReturnToSiteLinkButton" runat="server" Text="Return to site" CommandName="ReturnToSiteRequest" OnCommand="webControl_Command" /></p>
        <p><asp:Label ID="CopyrightLabel" runat="server" /><br />
            <asp:Label ID="VersionLabel" runat="server" /></p>
    </form>
</body>
</html>
