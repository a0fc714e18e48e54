<%@ Control Language="C#" AutoEventWireup="false" Inherits="Jalmera.Net.PageComments.Display" %>
<asp:Panel id="pnlNoComments" runat="server" Visible="false" CssClass="comments_none">no comments</asp:Panel>
<asp:Repeater id="repComments" runat="server">
<ItemTemplate>
<div class="comment">
<b><%# DataBinder.Eval(Container.DataItem, "title") %></b> by <%# DataBinder.Eval(Container.DataItem, "author") %>, <%# DataBinder.Eval(Container.DataItem, "date_added") %>
<div><%# DataBinder.Eval(Container.DataItem, "message") %></div>
</div>
</ItemTemplate>
</asp:Repeater>
