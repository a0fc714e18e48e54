<%@ Control Language="C#" AutoEventWireup="false" Inherits="Jalmera.Net.PageComments.PageComments_Count" %>
<asp:Panel id="pnlNoComment" runat="server" Visible="false"><asp:HyperLink id="hlNoComments" runat="server" Text="no comments" /></asp:Panel>
<asp:Panel id="pnlComment" runat="server" Visible="false"><asp:HyperLink id="hlComments" runat="server"><asp:Literal id="litTotal" runat="server" /> comment(s)</asp:HyperLink></asp:Panel>
<asp:HyperLink id="hlPost" runat="server" Text="post a comment" />
