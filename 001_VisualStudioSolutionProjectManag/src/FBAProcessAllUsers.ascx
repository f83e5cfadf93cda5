<%@ Control Language="C#" AutoEventWireup="true" Inherits="edu.fensania.cyvetia.auth.FBAProcessAllUsers" %>
<p><asp:Button ID="FBAProcessAllUsers_Submit_Button" runat="server" Text="Process all users" OnClick="FBAProcessAllUsers_Submit_Button_Click" /></p>
<p id="FBAProcessAllUsers_Progress"><%= GetAsyncTaskProgress() %></p>
<asp:Label ID="FBAProcessAllUsers_Error_Label" runat="server" ForeColor="Red" Visible="false" />
