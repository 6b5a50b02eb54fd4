// Stand-in for the SharePoint host's lists: fields, items with their value shapes, views, forms and
// the CAML Eq queries that the web part builds, over the <list> elements of the content file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint {

 public class SPListCollection : IEnumerable<SPList> {
  List<SPList> _Lists;

  internal SPListCollection(SPWeb web, IEnumerable<XElement> lists) {
   _Lists = lists.Select(l => new SPList(web, l)).ToList();
  }

  public SPList this[string strListName] {
   get { return Find(l => string.Equals(l.Title, strListName, StringComparison.OrdinalIgnoreCase), strListName); }
  }

  public SPList this[Guid uniqueID] {
   get { return Find(l => l.ID == uniqueID, uniqueID.ToString()); }
  }

  SPList Find(Func<SPList, bool> match, string name) {
   SPList list = _Lists.FirstOrDefault(match);
   if (list == null) throw new ArgumentException("List '" + name + "' does not exist at site with URL.");
   return list;
  }

  public IEnumerator<SPList> GetEnumerator() { return _Lists.GetEnumerator(); }
  IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
 }

 public class SPList {
  SPWeb _Web;
  XElement _Element;
  SPFieldCollection _Fields;

  internal SPList(SPWeb web, XElement element) { _Web = web; _Element = element; }

  internal SPWeb Web { get { return _Web; } }
  internal string RootFolder { get { return (string)_Element.Attribute("url") ?? "Lists/" + Title; } }
  public Guid ID { get { return new Guid((string)_Element.Attribute("id")); } }
  public string Title { get { return (string)_Element.Attribute("title"); } }
  public SPListTemplateType BaseTemplate { get { return (SPListTemplateType)((int?)_Element.Attribute("template") ?? 100); } }
  public string ParentWebUrl { get { return _Web.ServerRelativeUrl; } }
  public SPFieldCollection Fields { get { return _Fields ?? (_Fields = new SPFieldCollection(this, _Element.Elements("field"))); } }
  public SPListItemCollection Items { get { return new SPListItemCollection(_Element.Elements("item").Select(i => new SPListItem(this, i))); } }
  public SPViewCollection Views { get { return new SPViewCollection(_Element.Elements("view").Select(v => new SPView(v))); } }
  public SPFormCollection Forms { get { return new SPFormCollection(RootFolder); } }

  public SPListItem GetItemById(int id) {
   return Items.GetItemById(id);
  }

  public SPListItemCollection GetItems(SPView view) {
   SPQuery query = new SPQuery();
   query.Query = view.Query;
   return GetItems(query);
  }

  // Evaluates a <Where><Eq><FieldRef Name=''/><Value>v</Value></Eq></Where> query; refuses other CAML.
  public SPListItemCollection GetItems(SPQuery query) {
   IEnumerable<SPListItem> items = Items;
   XElement caml = XElement.Parse("<Query>" + query.Query + "</Query>");
   foreach (XElement part in caml.Elements()) {
    XElement eq = part.Elements().Count() == 1 ? part.Elements().First() : null;
    XElement fieldRef = eq == null ? null : eq.Element("FieldRef");
    // SharePoint accepts the whole CAML query language, with And, Or, OrderBy, Neq, Contains and
    // more; this stub throws ArgumentException for anything but a single Where holding a single Eq
    // with a FieldRef and a Value.
    if (part.Name != "Where" || fieldRef == null || eq.Name != "Eq" || eq.Element("Value") == null) {
     throw new ArgumentException("Cannot complete this action: the query " + query.Query + " is not supported.");
    }
    SPField field = Fields.GetField((string)fieldRef.Attribute("Name"));
    string value = eq.Element("Value").Value;
    // The Value's Type attribute is ignored and the texts must match exactly, case included,
    // whereas SharePoint compares by the field's type and compares text without regard to case.
    items = items.Where(i => i.Text(field) == value).ToList();
   }
   if (query.RowLimit > 0) items = items.Take((int)query.RowLimit);
   return new SPListItemCollection(items);
  }
 }

 public class SPListItemCollection : IEnumerable<SPListItem> {
  List<SPListItem> _Items;

  internal SPListItemCollection(IEnumerable<SPListItem> items) { _Items = items.ToList(); }

  public int Count { get { return _Items.Count; } }
  public SPListItem this[int index] { get { return _Items[index]; } }

  public SPListItem GetItemById(int id) {
   SPListItem item = _Items.FirstOrDefault(i => i.ID == id);
   if (item == null) throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
   return item;
  }

  // One column a field, by internal name, one row an item.
  public DataTable GetDataTable() {
   if (_Items.Count == 0) return null;
   DataTable table = new DataTable();
   SPFieldCollection fields = _Items[0].ParentList.Fields;
   foreach (SPField field in fields) table.Columns.Add(field.InternalName);
   foreach (SPListItem item in _Items) {
    table.Rows.Add(fields.Select(f => item[f.InternalName]).Select(v => v == null ? (object)DBNull.Value : v.ToString()).ToArray());
   }
   return table;
  }

  public IEnumerator<SPListItem> GetEnumerator() { return _Items.GetEnumerator(); }
  IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
 }

 public class SPListItem {
  SPList _List;
  XElement _Element;
  Dictionary<string, object> _Changes = new Dictionary<string, object>();

  internal SPListItem(SPList list, XElement element) { _List = list; _Element = element; }

  internal SPList ParentList { get { return _List; } }
  public int ID { get { return (int)_Element.Attribute("id"); } }
  public string Title { get { return this["Title"] as string; } }

  // A field's value by display or internal name, in the shape its type gives.
  public object this[string fieldName] {
   get {
    SPField field = _List.Fields.GetField(fieldName);
    if (field.Type == SPFieldType.Counter) return ID;
    if (_Changes.ContainsKey(field.InternalName)) return _Changes[field.InternalName];
    XElement value = _Element.Element(field.InternalName);
    return value == null ? null : field.Parse(value.Value);
   }
   set { _Changes[_List.Fields.GetField(fieldName).InternalName] = value; }
  }

  // The stored text, as a CAML Eq compares it: a lookup's or user's text, not its ID.
  internal string Text(SPField field) {
   if (field.Type == SPFieldType.Counter) return ID.ToString();
   string text = (string)_Element.Element(field.InternalName);
   if (text != null && (field.Type == SPFieldType.Lookup || field.Type == SPFieldType.User) && text.Contains(";#")) {
    text = text.Substring(text.IndexOf(";#") + 2);
   }
   return text;
  }

  public SPAttachmentCollection Attachments {
   get {
    string names = (string)_Element.Element("Attachments") ?? "";
    return new SPAttachmentCollection(_List.Web.Url + "/" + _List.RootFolder + "/Attachments/" + ID + "/", names.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
   }
  }

  // Stores the changed values; later requests see them.
  public void SystemUpdate(bool incrementListItemVersion) {
   // The incrementListItemVersion argument is ignored because the stub keeps no versions, while
   // SharePoint, given true, raises the item's version number.
   foreach (KeyValuePair<string, object> change in _Changes) {
    object value = change.Value;
    string text = value is DateTime ? ((DateTime)value).ToString("s") : value is IFormattable ? ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture) : Convert.ToString(value);
    _Element.SetElementValue(change.Key, text);
   }
   _Changes.Clear();
   SPContent.Save();
  }
 }

 public class SPAttachmentCollection : IEnumerable {
  string _UrlPrefix;
  string[] _Names;

  internal SPAttachmentCollection(string urlPrefix, string[] names) { _UrlPrefix = urlPrefix; _Names = names; }

  public string UrlPrefix { get { return _UrlPrefix; } }
  public IEnumerator GetEnumerator() { return _Names.GetEnumerator(); }
 }

 public class SPFieldCollection : IEnumerable<SPField> {
  List<SPField> _Fields;

  internal SPFieldCollection(SPList list, IEnumerable<XElement> fields) {
   _Fields = fields.Select(f => (string)f.Attribute("type") == "Lookup" ? new SPFieldLookup(list, f) : new SPField(f)).ToList();
  }

  SPField Find(string strDisplayName) {
   return _Fields.FirstOrDefault(f => f.InternalName == strDisplayName) ?? _Fields.FirstOrDefault(f => f.Title == strDisplayName);
  }

  public bool ContainsField(string fieldName) { return Find(fieldName) != null; }

  public SPField GetField(string strName) {
   SPField field = Find(strName);
   if (field == null) throw new ArgumentException("Value does not fall within the expected range. Column '" + strName + "' does not exist.");
   return field;
  }

  public IEnumerator<SPField> GetEnumerator() { return _Fields.GetEnumerator(); }
  IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
 }

 public class SPField {
  protected XElement _Element;

  internal SPField(XElement element) { _Element = element; }

  public string InternalName { get { return (string)_Element.Attribute("name"); } }
  public string Title { get { return (string)_Element.Attribute("title") ?? InternalName; } }
  public string TypeAsString { get { return (string)_Element.Attribute("type"); } }
  public bool Hidden { get { return (bool?)_Element.Attribute("hidden") ?? false; } }
  internal bool Multiple { get { return (bool?)_Element.Attribute("mult") ?? false; } }

  public SPFieldType Type {
   get {
    SPFieldType type;
    return Enum.TryParse(TypeAsString, out type) ? type : SPFieldType.Invalid;
   }
  }

  public Type FieldValueType {
   get {
    switch (Type) {
     case SPFieldType.Lookup: return Multiple ? typeof(SPFieldLookupValueCollection) : typeof(SPFieldLookupValue);
     case SPFieldType.User: return typeof(SPFieldUserValue);
     case SPFieldType.Number: case SPFieldType.Currency: return typeof(double);
     case SPFieldType.DateTime: return typeof(DateTime);
     case SPFieldType.Boolean: case SPFieldType.Attachments: return typeof(bool);
     case SPFieldType.Counter: return typeof(int);
     default: return typeof(string);
    }
   }
  }

  // The stored text in the shape that item[field] gives.
  internal object Parse(string text) {
   switch (Type) {
    case SPFieldType.Number: case SPFieldType.Currency: return double.Parse(text, CultureInfo.InvariantCulture);
    case SPFieldType.DateTime: return DateTime.Parse(text, CultureInfo.InvariantCulture);
    case SPFieldType.Boolean: return text == "1" || text.ToLower() == "true";
    case SPFieldType.Attachments: return text.Length > 0;
    case SPFieldType.Lookup: return Multiple ? new SPFieldLookupValueCollection(text) : (object)text;
    default: return text;
   }
  }
 }

 public class SPFieldLookup : SPField {
  SPList _List;

  internal SPFieldLookup(SPList list, XElement element) : base(element) { _List = list; }

  public string LookupList { get { return _List.Web.Lists[(string)_Element.Attribute("list")].ID.ToString("B"); } }
  public Guid LookupWebId { get { return _List.Web.ID; } }
 }

 public class SPFieldLookupValue {
  int _LookupId;
  string _LookupValue;

  public SPFieldLookupValue(int lookupId, string lookupValue) { _LookupId = lookupId; _LookupValue = lookupValue; }

  public int LookupId { get { return _LookupId; } }
  public string LookupValue { get { return _LookupValue; } }

  // "1;#A;#2;#B" as its ID and text pairs.
  internal static IEnumerable<SPFieldLookupValue> Split(string fieldValue) {
   string[] parts = fieldValue.Split(new[] { ";#" }, StringSplitOptions.None);
   for (int i = 0; i + 1 < parts.Length; i += 2) {
    yield return new SPFieldLookupValue(int.Parse(parts[i]), parts[i + 1]);
   }
  }
 }

 public class SPFieldLookupValueCollection : List<SPFieldLookupValue> {
  public SPFieldLookupValueCollection(string fieldValue) : base(SPFieldLookupValue.Split(fieldValue)) { }
 }

 public class SPFieldUserValue : SPFieldLookupValue {
  SPWeb _Web;

  public SPFieldUserValue(SPWeb web, int lookupId, string lookupValue) : base(lookupId, lookupValue) { _Web = web; }

  public SPUser User { get { return _Web.GetUser(LookupId); } }
 }

 public class SPFieldUserValueCollection : List<SPFieldUserValue> {
  public SPFieldUserValueCollection(SPWeb web, string fieldValue)
   : base(SPFieldLookupValue.Split(fieldValue).Select(v => new SPFieldUserValue(web, v.LookupId, v.LookupValue))) { }
 }

 public class SPQuery {
  string _Query = "";
  uint _RowLimit;

  public string Query { get { return _Query; } set { _Query = value; } }
  public uint RowLimit { get { return _RowLimit; } set { _RowLimit = value; } }
 }

 public class SPView {
  XElement _Element;

  internal SPView(XElement element) { _Element = element; }

  public Guid ID { get { return new Guid((string)_Element.Attribute("id")); } }
  public string Title { get { return (string)_Element.Attribute("title"); } }
  internal string Query { get { return string.Concat(_Element.Nodes()); } }
 }

 public class SPViewCollection : IEnumerable<SPView> {
  List<SPView> _Views;

  internal SPViewCollection(IEnumerable<SPView> views) { _Views = views.ToList(); }

  public SPView this[string strDisplayName] {
   get {
    SPView view = _Views.FirstOrDefault(v => v.Title == strDisplayName);
    if (view == null) throw new ArgumentException("The view " + strDisplayName + " does not exist.");
    return view;
   }
  }

  public IEnumerator<SPView> GetEnumerator() { return _Views.GetEnumerator(); }
  IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
 }

 public class SPFormCollection {
  string _RootFolder;

  internal SPFormCollection(string rootFolder) { _RootFolder = rootFolder; }

  public SPForm this[PAGETYPE type] {
   get { return new SPForm(_RootFolder + "/" + (type == PAGETYPE.PAGE_EDITFORM ? "EditForm" : type == PAGETYPE.PAGE_NEWFORM ? "NewForm" : "DispForm") + ".aspx"); }
  }
 }

 public class SPForm {
  string _Url;

  internal SPForm(string url) { _Url = url; }

  public string Url { get { return _Url; } }
 }

 public enum PAGETYPE { PAGE_DISPLAYFORM = 4, PAGE_EDITFORM = 6, PAGE_NEWFORM = 8 }

 public enum SPListTemplateType { GenericList = 100, DocumentLibrary = 101, Events = 106, ExternalList = 600 }

 public enum SPFieldType {
  Invalid = 0, Integer = 1, Text = 2, Note = 3, DateTime = 4, Counter = 5, Choice = 6, Lookup = 7,
  Boolean = 8, Number = 9, Currency = 10, URL = 11, Computed = 12, MultiChoice = 15, Calculated = 17,
  Attachments = 19, User = 20
 }
}
