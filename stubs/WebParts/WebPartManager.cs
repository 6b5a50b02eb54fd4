// Stand-in for the Web Parts framework's manager, which Mono's System.Web lacks: the page's display
// mode, and the parts' personalisation, kept in App_Data/Personalization/<part ID>.xml.
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Web.Hosting;
using System.Xml.Linq;

namespace System.Web.UI.WebControls.WebParts {

 public class WebPartDisplayMode {
  string _Name;

  public WebPartDisplayMode(string name) { _Name = name; }

  public string Name { get { return _Name; } }
 }

 public class WebPartManager : Control {
  public static readonly WebPartDisplayMode BrowseDisplayMode = new WebPartDisplayMode("Browse");
  public static readonly WebPartDisplayMode EditDisplayMode = new WebPartDisplayMode("Edit");
  WebPartDisplayMode _DisplayMode = BrowseDisplayMode;

  public virtual WebPartDisplayMode DisplayMode {
   get { return _DisplayMode; }
   set { _DisplayMode = value; }
  }

  public static WebPartManager GetCurrentWebPartManager(Page page) {
   return page.Items[typeof(WebPartManager)] as WebPartManager;
  }

  protected override void OnInit(EventArgs e) {
   base.OnInit(e);
   Page.Items[typeof(WebPartManager)] = this;
  }

  static string FileOf(WebPart part) {
   return HostingEnvironment.MapPath("~/App_Data/Personalization/" + part.ID + ".xml");
  }

  static PropertyInfo[] Personalizable(WebPart part) {
   return Array.FindAll(part.GetType().GetProperties(), p => p.IsDefined(typeof(PersonalizableAttribute), true));
  }

  internal void Load(WebPart part) {
   string file = FileOf(part);
   if (!File.Exists(file)) return;
   XElement saved = XElement.Load(file);
   foreach (PropertyInfo property in Personalizable(part)) {
    XElement value = saved.Element(property.Name);
    if (value != null) property.SetValue(part, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(value.Value), null);
   }
  }

  /// <summary>
  /// Writes one file per part ID that every user shares, whereas ASP.NET keeps personalisation
  /// through its personalization provider, per user or shared by scope.
  /// </summary>
  internal void Save(WebPart part) {
   XElement saved = new XElement("part");
   foreach (PropertyInfo property in Personalizable(part)) {
    saved.Add(new XElement(property.Name, TypeDescriptor.GetConverter(property.PropertyType).ConvertToInvariantString(property.GetValue(part, null))));
   }
   string file = FileOf(part);
   Directory.CreateDirectory(Path.GetDirectoryName(file));
   saved.Save(file);
  }
 }
}
