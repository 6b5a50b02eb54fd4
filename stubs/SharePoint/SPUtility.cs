// Stand-in for the SharePoint host's farm, utilities and page controls that the web part calls.
using System;
using System.IO;
using System.Web;
using System.Web.UI;

namespace Microsoft.SharePoint.Administration {

 public class SPFarm {
  public static SPFarm Local { get { return new SPFarm(); } }
  public Version BuildVersion { get { return new Version(16, 0, 0, 0); } }
 }
}

namespace Microsoft.SharePoint.Utilities {

 public enum IconSize { Size16, Size32, Size256 }

 public static class SPUtility {
  public static DateTime GetServerNow(SPWeb web) {
   return DateTime.UtcNow;
  }

  // "3 days ago", "in 2 hours"; "No Date" past a month.
  public static string TimeDeltaAsString(DateTime time1, DateTime time2) {
   TimeSpan delta = time2 - time1;
   TimeSpan span = delta.Duration();
   if (span.TotalDays > 31) return "No Date";
   string words = span.TotalDays >= 1 ? Count((int)span.TotalDays, "day") : span.TotalHours >= 1 ? Count((int)span.TotalHours, "hour") : Count((int)span.TotalMinutes, "minute");
   return delta.Ticks >= 0 ? words + " ago" : "in " + words;
  }

  static string Count(int n, string unit) {
   return n + " " + unit + (n == 1 ? "" : "s");
  }

  // The icon file under /_layouts/images for a file's extension.
  public static string MapToIcon(SPWeb web, string fileName, string progId, IconSize size) {
   string ext = Path.GetExtension(fileName).TrimStart('.').ToLower();
   return (size == IconSize.Size16 ? "ic" : "lg_ic") + (ext.Length > 0 ? ext : "gen") + ".png";
  }
 }
}

namespace Microsoft.SharePoint.WebControls {

 public class CssRegistration {
  // A stylesheet link in the page's head, once a URL.
  public static void Register(string url) {
   Page page = HttpContext.Current.Handler as Page;
   string key = "CssRegistration " + url;
   if (page == null || page.Header == null || HttpContext.Current.Items.Contains(key)) return;
   HttpContext.Current.Items[key] = true;
   page.Header.Controls.Add(new LiteralControl("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + HttpUtility.HtmlAttributeEncode(url) + "\"/>"));
  }
 }
}
