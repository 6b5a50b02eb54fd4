<%@ Page Language="C#" MasterPageFile="~/Site.master" %>
<%@ Register TagPrefix="dx" Namespace="DradaBex" Assembly="AEDetailView" %>
<asp:Content ContentPlaceHolderID="Main" runat="server">
 <h2>Contact</h2>
 <dx:AEDetailView ID="g_1" runat="server" ListName="Contacts" Item="1" EditButton="true" Options="thumbnail=80|multichoiceseparator= / "
  Template="&lt;h3&gt;{Title}&lt;/h3&gt;[mail]{E-Mail} [phone]{Phone}&lt;br&gt;{Status}: {Skills}&lt;br&gt;{City}" />
 <h2>Any list (AEDVList)</h2>
 <dx:AEDetailView ID="g_2" runat="server" Template="{Title}" />
 <h2>Event</h2>
 <dx:AEDetailView ID="g_6" runat="server" ListName="Events" Options="itemid=2" Template="{Title} at {Location} [ical]" />
</asp:Content>
