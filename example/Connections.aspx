<%@ Page Language="C#" MasterPageFile="~/Site.master" %>
<%@ Register TagPrefix="dx" Namespace="DradaBex" Assembly="AEDetailView" %>
<%@ Register TagPrefix="host" Namespace="Host" %>
<script runat="server">
 // Connects the parts as SharePoint's manager would.
 protected void Page_Load(object sender, EventArgs e) {
  g_3.SetConnectionInterface((System.Web.UI.WebControls.WebParts.IWebPartField)Contacts);
  g_4.SetConnectionInterface((System.Web.UI.WebControls.WebParts.IWebPartRow)Contacts);
 }
</script>
<asp:Content ContentPlaceHolderID="Main" runat="server">
 <h2>Contacts</h2>
 <host:ListViewPart ID="Contacts" runat="server" ListName="Contacts" />
 <h2>By field connection</h2>
 <dx:AEDetailView ID="g_3" runat="server" ListName="Contacts" Template="Field: {Title}, {E-Mail}" />
 <h2>By row connection</h2>
 <dx:AEDetailView ID="g_4" runat="server" Template="Row: {Title}, {EMail}, {WorkPhone}" />
</asp:Content>
