// Stand-in for the SharePoint host's object model: site collections, webs, users and files, read
// from the content file that the web.config setting SPContent names (see README.md).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Xml.Linq;

namespace Microsoft.SharePoint {

 // The farm's content: loaded once, written back when an item is updated.
 internal static class SPContent {
  static XDocument _Document;
  static string _Path;

  internal static XElement Root {
   get {
    lock (typeof(SPContent)) {
     if (_Document == null) {
      _Path = HostingEnvironment.MapPath(System.Configuration.ConfigurationManager.AppSettings["SPContent"]);
      _Document = XDocument.Load(_Path);
     }
     return _Document.Root;
    }
   }
  }

  // Written beside the file, one a domain, then put in its place: a reader sees the old file or the new one, whole.
  internal static void Save() {
   lock (typeof(SPContent)) {
    string next = _Path + "." + AppDomain.CurrentDomain.Id + ".new";
    _Document.Save(next);
    File.Replace(next, _Path, null);
   }
  }

  // A path lies under a folder when it is the folder or one of its descendants.
  internal static bool Under(string path, string folder) {
   return folder == "/" || path == folder || path.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase);
  }
 }

 public class SPContext {
  SPSite _Site;
  SPWeb _Web;

  public static SPContext Current {
   get {
    HttpContext http = HttpContext.Current;
    SPContext context = http.Items[typeof(SPContext)] as SPContext;
    if (context == null) {
     context = new SPContext();
     context._Site = new SPSite(http.Request.Url.AbsoluteUri);
     context._Web = context._Site.OpenWeb();
     http.Items[typeof(SPContext)] = context;
    }
    return context;
   }
  }

  public SPSite Site { get { return _Site; } }
  public SPWeb Web { get { return _Web; } }
 }

 public class SPSite : IDisposable {
  XElement _Element;
  Uri _Uri;
  string _Path;

  // Finds the site collection whose URL starts the given one.
  public SPSite(string requestUrl) {
   _Uri = new Uri(requestUrl);
   string path = Uri.UnescapeDataString(_Uri.AbsolutePath);
   if (_Uri.Authority == HttpContext.Current.Request.Url.Authority) {
    _Element = SPContent.Root.Elements("site")
     .Where(s => SPContent.Under(path, (string)s.Attribute("url")))
     .OrderByDescending(s => ((string)s.Attribute("url")).Length).FirstOrDefault();
   }
   if (_Element == null) throw new FileNotFoundException("The site " + requestUrl + " could not be found in the Web application.");
   _Path = (string)_Element.Attribute("url");
  }

  internal string Authority { get { return _Uri.GetLeftPart(UriPartial.Authority); } }
  public string Url { get { return Authority + _Path.TrimEnd('/'); } }
  public string Protocol { get { return _Uri.Scheme + ":"; } }
  public string HostName { get { return _Uri.Host; } }
  public SPWeb RootWeb { get { return AllWebs().First(); } }

  // The web that holds the URL this site was opened with.
  public SPWeb OpenWeb() {
   string path = Uri.UnescapeDataString(_Uri.AbsolutePath);
   return AllWebs().Where(w => SPContent.Under(path, w.ServerRelativeUrl)).Last();
  }

  // A web by its server-relative or site-relative URL.
  public SPWeb OpenWeb(string strUrl) {
   string path = strUrl.StartsWith("/") ? strUrl : Combine(_Path, strUrl);
   SPWeb web = AllWebs().FirstOrDefault(w => string.Equals(w.ServerRelativeUrl.TrimEnd('/'), path.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
   if (web == null) throw new FileNotFoundException("There is no Web named \"" + path + "\".");
   return web;
  }

  public SPWeb OpenWeb(Guid gWebId) {
   SPWeb web = AllWebs().FirstOrDefault(w => w.ID == gWebId);
   if (web == null) throw new FileNotFoundException("There is no Web with the ID " + gWebId + ".");
   return web;
  }

  IEnumerable<SPWeb> AllWebs() {
   return Walk(_Element.Element("web"), _Path);
  }

  IEnumerable<SPWeb> Walk(XElement web, string path) {
   yield return new SPWeb(this, web, path);
   foreach (XElement sub in web.Elements("web")) {
    foreach (SPWeb w in Walk(sub, Combine(path, (string)sub.Attribute("name")))) yield return w;
   }
  }

  static string Combine(string path, string name) {
   return path.TrimEnd('/') + "/" + name;
  }

  /// <summary>
  /// Nothing is freed here, whereas SharePoint's SPSite releases its underlying resources on
  /// Dispose.
  /// </summary>
  public void Dispose() { }
 }

 public class SPWeb : IDisposable {
  SPSite _Site;
  XElement _Element;
  string _Path;
  bool _AllowUnsafeUpdates;

  internal SPWeb(SPSite site, XElement element, string path) {
   _Site = site; _Element = element; _Path = path;
  }

  internal SPSite Site { get { return _Site; } }
  internal string ServerRelativeUrl { get { return _Path; } }
  public Guid ID { get { return new Guid((string)_Element.Attribute("id")); } }
  public string Url { get { return _Site.Authority + _Path.TrimEnd('/'); } }
  public SPListCollection Lists { get { return new SPListCollection(this, _Element.Elements("list")); } }
  public SPRegionalSettings RegionalSettings { get { return new SPRegionalSettings(); } }
  /// <summary>
  /// The flag is only stored and no update checks it, whereas SharePoint refuses updates made
  /// during a GET request while it is false.
  /// </summary>
  public bool AllowUnsafeUpdates { get { return _AllowUnsafeUpdates; } set { _AllowUnsafeUpdates = value; } }
  public SPList SiteUserInfoList { get { return _Site.RootWeb.Lists["User Information List"]; } }

  // The visitor, named by the content's currentUser.
  public SPUser CurrentUser {
   get {
    string login = (string)SPContent.Root.Attribute("currentUser");
    foreach (SPListItem item in SiteUserInfoList.Items) {
     if ((string)item["Name"] == login) return new SPUser(item);
    }
    return null;
   }
  }

  internal SPUser GetUser(int id) {
   return new SPUser(SiteUserInfoList.GetItemById(id));
  }

  // Site admins hold every right; other users may only read.
  public bool DoesUserHavePermissions(SPBasePermissions permissionMask) {
   SPUser user = CurrentUser;
   if (user != null && user.IsSiteAdmin) return true;
   return (permissionMask & ~(SPBasePermissions.ViewListItems | SPBasePermissions.Open | SPBasePermissions.ViewPages)) == 0;
  }

  // A file of this web by its absolute, server-relative or web-relative URL.
  public SPFile GetFile(string strUrl) {
   string path = strUrl.StartsWith("http") ? Uri.UnescapeDataString(new Uri(strUrl).AbsolutePath) : strUrl;
   if (path.StartsWith("/")) {
    path = _Path != "/" && SPContent.Under(path, _Path) ? path.Substring(_Path.Length) : path;
    path = path.TrimStart('/');
   }
   return new SPFile(_Element.Elements("file").FirstOrDefault(f => string.Equals((string)f.Attribute("url"), path, StringComparison.OrdinalIgnoreCase)));
  }

  public void Dispose() { }
 }

 public class SPUser {
  SPListItem _Item;

  internal SPUser(SPListItem item) { _Item = item; }

  public int ID { get { return _Item.ID; } }
  public string LoginName { get { return (string)_Item["Name"]; } }
  public string Name { get { return _Item.Title; } }
  public string Email { get { return (string)_Item["EMail"]; } }
  internal bool IsSiteAdmin { get { return true.Equals(_Item["IsSiteAdmin"]); } }
 }

 public class SPFile {
  XElement _Element;

  internal SPFile(XElement element) { _Element = element; }

  public bool Exists { get { return _Element != null; } }

  public byte[] OpenBinary() {
   if (_Element == null) throw new FileNotFoundException("The file does not exist.");
   // Gives the element's text as UTF-8 bytes, where SharePoint gives the file's stored bytes as
   // they are.
   return Encoding.UTF8.GetBytes(_Element.Value);
  }
 }

 // The web's time zone is this machine's.
 public class SPRegionalSettings {
  public SPTimeZone TimeZone { get { return new SPTimeZone(); } }
 }

 public class SPTimeZone {
  public DateTime UTCToLocalTime(DateTime date) {
   return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(date, DateTimeKind.Utc), TimeZoneInfo.Local);
  }

  public DateTime LocalTimeToUTC(DateTime date) {
   return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(date, DateTimeKind.Unspecified), TimeZoneInfo.Local);
  }
 }

 public static class SPSecurity {
  public delegate void CodeToRunElevated();

  public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode) {
   // Runs the delegate under the caller's own identity, whereas SharePoint runs it as the system
   // account with full control.
   secureCode();
  }
 }

 [Flags]
 public enum SPBasePermissions : long {
  EmptyMask = 0, ViewListItems = 0x1, AddListItems = 0x2, EditListItems = 0x4,
  Open = 0x10000, ViewPages = 0x20000, AddAndCustomizePages = 0x40000
 }
}
