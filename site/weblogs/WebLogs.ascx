<%@ Control Language="C#" AutoEventWireup="false" Inherits="Jalmera.Net.WebLogs.WebLogsUserControl" %>
<%@ Register TagPrefix="pc" TagName="Count" Src="PageComments/Count.ascx" %>
<%@ Register TagPrefix="pc" TagName="Display" Src="PageComments/Display.ascx" %>
<%@ Register TagPrefix="ftb" Namespace="FreeTextBoxControls" Assembly="FreeTextBox" %>
<asp:PlaceHolder id="phStyles" runat="server" />
<div class="weblogs_links">
<asp:HyperLink id="hlWebLogsAdmin" runat="server" Text="admin" />
<asp:HyperLink id="hlRSS" runat="server" NavigateUrl="weblogs_rss.aspx?x={0}&t=rss" Text="RSS" />
</div>
<asp:Panel id="pnlLogin" runat="server" CssClass="weblogs_panel">
User <asp:TextBox id="login" runat="server" />
Password <asp:TextBox id="password" runat="server" TextMode="Password" />
<asp:Button id="submit_login" runat="server" Text="Log in" />
</asp:Panel>
<asp:Panel id="pnlEdit" runat="server" CssClass="weblogs_panel">
Id <asp:TextBox id="edit_id" runat="server" />
Date <asp:TextBox id="edit_date" runat="server" /><br />
Title <asp:TextBox id="edit_subject" runat="server" Columns="60" /><br />
<ftb:FreeTextBox id="edit_weblog" runat="server" Columns="80" Rows="10" /><br />
<asp:Button id="edit_submit" runat="server" Text="Save" />
<asp:Button id="edit_cancel" runat="server" Text="Log out" />
</asp:Panel>
<asp:Repeater id="repWebLogs" runat="server">
<ItemTemplate>
<div class="weblogs_entry">
<h2><%# DataBinder.Eval(Container.DataItem, "title") %></h2>
<div class="weblogs_byline"><%# DataBinder.Eval(Container.DataItem, "user") %>, <%# DataBinder.Eval(Container.DataItem, "pubDateLocal") %></div>
<div class="weblogs_body"><%# DataBinder.Eval(Container.DataItem, "body") %></div>
<asp:HyperLink id="hlDisplaySingle" runat="server" Text="permalink" />
<asp:HyperLink id="hlEdit" runat="server" Text="edit" Visible="false" />
<asp:HyperLink id="hlDelete" runat="server" Text="delete" Visible="false" />
<pc:Count runat="server" comment_file="{0}_comments" />
<pc:Display runat="server" comment_file="{0}_comments" />
</div>
</ItemTemplate>
</asp:Repeater>
<div class="weblogs_navigation"><asp:PlaceHolder id="phWebLogsNavigation" runat="server" /></div>
