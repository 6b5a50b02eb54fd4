<%@ Page Language="C#" MasterPageFile="~/Site.master" %>
<%@ Register TagPrefix="dx" Namespace="DradaBex" Assembly="AEDetailView" %>
<asp:Content ContentPlaceHolderID="Main" runat="server">
 <h2>Contact chosen in edit mode</h2>
 <dx:AEDetailView ID="g_5" runat="server" ListName="Contacts" Options="filtercombo=Title"
  Template="&lt;h3&gt;{Title}&lt;/h3&gt;{E-Mail}" />
</asp:Content>
