<%@ Page Language="C#" Inherits="ProjBasePage" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title></title>
</head>
<body style="margin:0">
    <iframe id="frame" src="<%= HttpUtility.HtmlAttributeEncode(GetQueryString("url", "", true)) %>" style="border:0;width:100%;height:100vh"></iframe>
</body>
</html>
