<%@ Control Language="C#" AutoEventWireup="true" Inherits="edu.fensania.cyvetia.auth.FBAProcessSingleUser" %>
<p><asp:Label ID="FBAProcessSingleUser_Username_Label" runat="server" AssociatedControlID="FBAProcessSingleUser_Username_TextBox" Text="User name:" />
    <asp:TextBox ID="FBAProcessSingleUser_Username_TextBox" runat="server" /></p>
<p><asp:Label ID="FBAProcessSingleUser_authenticationImplementationID_Label" runat="server" AssociatedControlID="FBAProcessSingleUser_authenticationImplementationID_DropDownList" Text="Authentication method:" />
    <asp:DropDownList ID="FBAProcessSingleUser_authenticationImplementationID_DropDownList" runat="server" /></p>
<p><asp:Button ID="FBAProcessSingleUser_Submit_Button" runat="server" Text="Process user" OnClick="FBAProcessSingleUser_Submit_Button_Click" /></p>
<asp:Label ID="FBAProcessSingleUser_Error_Label" runat="server" ForeColor="Red" Visible="false" />
