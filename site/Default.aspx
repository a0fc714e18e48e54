<%@ Page Language="C#" AutoEventWireup="false" ValidateRequest="false" %>
<%@ Register TagPrefix="jn" TagName="WebLogs" Src="weblogs/WebLogs.ascx" %>
<html>
<head><title>Jalmera.Net WebLogs</title></head>
<body>
<form id="main" runat="server">
<jn:WebLogs id="blog" runat="server" File="weblog" />
</form>
</body>
</html>
