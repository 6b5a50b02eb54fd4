using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace DradaBex.Tests {

 // A copy of the example site, served by example/serve on a free port for the tests' run.
 public class ExampleSite : IDisposable {
  Process _Server;
  HttpClient _Client = new HttpClient();
  string _Dir;
  string _Url;

  public ExampleSite() {
   string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
   _Dir = Path.Combine(Path.GetTempPath(), "aedv-" + Guid.NewGuid().ToString("N"));
   Copy(Path.Combine(root, "example"), _Dir);
   TcpListener free = new TcpListener(IPAddress.Loopback, 0);
   free.Start();
   int port = ((IPEndPoint)free.LocalEndpoint).Port;
   free.Stop();
   _Url = "http://127.0.0.1:" + port + "/";
   _Server = Process.Start(new ProcessStartInfo("bash", Path.Combine(root, "example/serve") + " " + _Dir + " " + port) { UseShellExecute = false });
   _Client.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0 (X11; Linux x86_64) Firefox/120.0");
   for (DateTime end = DateTime.Now.AddMinutes(3); ; Thread.Sleep(1000)) {
    try {
     if (Get("Default.aspx").Contains("AEDV")) break;
    }
    catch (Exception) {
     if (DateTime.Now > end || _Server.HasExited) throw;
    }
   }
  }

  static void Copy(string from, string to) {
   Directory.CreateDirectory(to);
   foreach (string file in Directory.GetFiles(from)) {
    if (!Path.GetFileName(file).StartsWith("\\")) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
   }
   foreach (string dir in Directory.GetDirectories(from)) {
    string name = Path.GetFileName(dir);
    if (name != "bin" && name != "Personalization") Copy(dir, Path.Combine(to, name));
   }
  }

  public string Url { get { return _Url; } }

  public string Get(string path) {
   return _Client.GetStringAsync(_Url + path).Result;
  }

  // One item of a list through a template given in the URL, as the part with no list shows it.
  public string Show(string list, string id, string template, string more = "") {
   return Part("Default.aspx?AEDVList=" + list + "&AEDVId=" + Uri.EscapeDataString(id) + "&AEDVTemplate=" + Uri.EscapeDataString(template) + more, "g_2");
  }

  // The site's web.config with more application settings, or as it came for "": the site restarts
  // on the change, and the check tells when it has.
  public void Configure(string settings, Func<bool> check) {
   string file = Path.Combine(_Dir, "web.config");
   string config = Regex.Replace(File.ReadAllText(file), "<!--AE-->.*<!--AE-->", "");
   File.WriteAllText(file, config.Replace("<appSettings>", "<appSettings><!--AE-->" + settings + "<!--AE-->"));
   for (int i = 0; i < 30 && !Answers(check); i++) Thread.Sleep(1000);
  }

  // A request that fails, or answers without the part, while the site restarts counts as not yet.
  static bool Answers(Func<bool> check) {
   try {
    return check();
   }
   catch (Exception) {
    return false;
   }
  }

  // Saved personalisation of a part, as the host keeps it; null forgets it.
  public void Personalize(string id, string properties) {
   string file = Path.Combine(_Dir, "App_Data/Personalization/" + id + ".xml");
   Directory.CreateDirectory(Path.GetDirectoryName(file));
   if (properties == null) File.Delete(file);
   else File.WriteAllText(file, "<part>" + properties + "</part>");
  }

  public HttpResponseMessage Post(string path, IDictionary<string, string> form) {
   return _Client.PostAsync(_Url + path, new FormUrlEncodedContent(form)).Result;
  }

  // The output of one web part on the page, up to the styles that it writes after the template.
  public string Part(string path, string id) {
   string html = Get(path);
   int start = html.IndexOf("id=\"ctl00_Main_" + id + "\"");
   Assert.True(start >= 0, html);
   int end = html.IndexOf("<style>.AEButton", start);
   return html.Substring(start, (end < 0 ? html.Length : end) - start);
  }

  // The hidden fields of a page's form, to post it back as a browser does.
  public Dictionary<string, string> Form(string path) {
   Dictionary<string, string> form = new Dictionary<string, string>();
   foreach (Match m in Regex.Matches(Get(path), "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\"")) {
    form[m.Groups[1].Value] = WebUtility.HtmlDecode(m.Groups[2].Value);
   }
   return form;
  }

  public void Dispose() {
   Process.Start("kill", "-TERM " + _Server.Id).WaitForExit();
   _Server.WaitForExit(20000);
   Directory.Delete(_Dir, true);
  }
 }

 [CollectionDefinition("site")]
 public class SiteCollection : ICollectionFixture<ExampleSite> { }
}
