<%@ Page Language="C#" MasterPageFile="~/SystemMaster.master" CodeFile="Default.aspx.cs" Inherits="Modules_Main_Default" %>
<asp:Content ContentPlaceHolderID="Content" runat="server">
    <h1 id="program"><%= Ap_ProgramName %></h1>
    <p id="user"><%= UserInfo.GetCurrent().UserName %> (<%= UserInfo.GetCurrent().UserId %>)</p>
    <a href="<%= LogoutUrl %>">登出</a>
</asp:Content>
