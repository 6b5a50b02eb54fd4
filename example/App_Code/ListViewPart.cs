// Stand-in for SharePoint's list view web part: lists a list's items as links (?ID=n chooses one) and
// provides the chosen item to connected parts, as its ID (IWebPartField) and its row (IWebPartRow).
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;

namespace Host {

 public class ListViewPart : WebControl, IWebPartField, IWebPartRow {
  string _ListName = "";
  DataTable _Table;

  public string ListName {
   get { return _ListName; }
   set { _ListName = value; }
  }

  // Read once a request: rendering and both connections use it.
  DataTable Table { get { return _Table ?? (_Table = SPContext.Current.Web.Lists[_ListName].Items.GetDataTable()); } }
  string Selected { get { return Page.Request.QueryString["ID"]; } }

  protected override void RenderContents(HtmlTextWriter writer) {
   writer.Write("<ul>");
   foreach (DataRow row in Table.Rows) {
    string style = row["ID"].ToString() == Selected ? " class=selected style='font-weight:bold'" : "";
    writer.Write("<li><a href='?ID=" + row["ID"] + "'" + style + ">" + HttpUtility.HtmlEncode(row["Title"]) + "</a></li>");
   }
   writer.Write("</ul>");
  }

  PropertyDescriptor IWebPartField.Schema { get { return ((IWebPartRow)this).Schema["ID"]; } }

  void IWebPartField.GetFieldValue(FieldCallback callback) {
   callback(Selected);
  }

  PropertyDescriptorCollection IWebPartRow.Schema { get { return TypeDescriptor.GetProperties(Table.DefaultView[0]); } }

  void IWebPartRow.GetRowData(RowCallback callback) {
   DataView view = new DataView(Table);
   view.RowFilter = "ID = '" + (Selected ?? "").Replace("'", "''") + "'";
   callback(view.Count > 0 ? view[0] : null);
  }
 }
}
