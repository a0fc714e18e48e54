<%@ Page Language="C#" AutoEventWireup="false" ValidateRequest="false" Inherits="Jalmera.Net.PageComments.PostComment" %>
<html>
<head><title>Post a comment</title><link rel="stylesheet" type="text/css" href="PageComments.css"></head>
<body>
<form id="post_comment" runat="server">
<asp:Panel id="pnlPostComment" runat="server">
E-mail <asp:TextBox id="email" runat="server" />
<asp:RequiredFieldValidator id="rfvEmail" runat="server" ControlToValidate="email" EnableClientScript="false" Display="Dynamic" ErrorMessage="Your e-mail address is required." />
<asp:RegularExpressionValidator id="revEmail" runat="server" ControlToValidate="email" EnableClientScript="false" Display="Dynamic" ValidationExpression="\w+([-+.']\w+)*@\w+([-.]\w+)*" ErrorMessage="That is not an e-mail address." /><br />
Name <asp:TextBox id="author" runat="server" />
<asp:RequiredFieldValidator id="rfvFrom" runat="server" ControlToValidate="author" EnableClientScript="false" Display="Dynamic" ErrorMessage="Your name is required." /><br />
Title <asp:TextBox id="title" runat="server" />
<asp:RequiredFieldValidator id="rfvSubject" runat="server" ControlToValidate="title" EnableClientScript="false" Display="Dynamic" ErrorMessage="A title is required." /><br />
Comment <asp:TextBox id="message" runat="server" TextMode="MultiLine" Columns="60" Rows="8" />
<asp:RequiredFieldValidator id="rfvMessage" runat="server" ControlToValidate="message" EnableClientScript="false" Display="Dynamic" ErrorMessage="A comment is required." />
</asp:Panel>
<asp:Panel id="pnlValidation" runat="server" Visible="false">
A code was sent to your e-mail address. Code <asp:TextBox id="email_validation" runat="server" />
</asp:Panel>
<asp:Panel id="pnlValidationInvalid" runat="server" Visible="false">
<asp:Label id="validation_invalid" runat="server" Visible="false" Text="That code is not the one that was sent." />
</asp:Panel>
<asp:Button id="Submit" runat="server" Text="Post" />
</form>
</body>
</html>
