/*
 * Drives the web part over HTTP through the shared ExampleSite fixture, one fact per job: filling
 * a template from a chosen item, opening other sites, loading template files, expanding tags,
 * connections, the filter combo, saving an edited template, iCal export, view counting, licensing
 * and page options. Each fact renders markup with Part, Show, Get or Post and looks for substrings
 * in it. Facts that personalize or reconfigure the site undo that in a finally block, so later
 * facts in the same "site" collection see the default setup. The expected text relies on the
 * site's item data, such as Contacts item 2 being Grace Hopper.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace DradaBex.Tests {

 // One short test a job, through the web part as the example host runs it.
 [Collection("site")]
 public class JobTests {
  /// <summary>
  /// Postback target of the part's own control; the edit fact appends "Template" to it to form the
  /// event target.
  /// </summary>
  const string SaveTarget = "ctl00$m$g_9e53b597_b17e_4e20_bcef_ac36959260ac$g_9e53b597_b17e_4e20_bcef_ac36959260ac";
  /// <summary>
  /// Injected by xUnit and shared by every class in the "site" collection, so state changed here is
  /// also seen by RuleTests.
  /// </summary>
  ExampleSite _Site;

  public JobTests(ExampleSite site) { _Site = site; }

  [Fact]
  public void ItemDetailViewFillsTheTemplateFromTheItem() {
   // Part takes a page and a part id; here the item comes from the AEDVId query value, 2.
   string part = _Site.Part("Default.aspx?AEDVId=2", "g_1");
   Assert.Contains("<h3>Grace Hopper</h3>", part);
   Assert.Contains("mailto:grace@contoso.example", part);
   Assert.Contains("+1 212 555 0102", part);
   Assert.Contains("Active: Compilers", part);
   Assert.Contains("New York", part);
   // Show takes a list, an item id and a template in which braces name fields, so the event's
   // title and location replace the placeholders.
   Assert.Contains("Team meeting at Room 1", _Site.Show("Events", "1", "{Title} at {Location}"));
   // Checks the dollar prefix and a slash suffix used as a date format, which turns Alan's
   // birthday into 1912-06-23.
   Assert.Contains("Hello Alan|+44 161 555 0103|1912-06-23", _Site.Show("Contacts", "3", "{Greeting}|{$WorkPhone}|{Birthday/yyyy-MM-dd}"));
  }

  [Fact]
  public void ChoosingTheItemTakesTheItemPropertyThenTheUrl() {
   // With no AEDVId the part's own item choice gives Ada Lovelace; the URL value 3 then gives Alan
   // Turing instead.
   Assert.Contains("<h3>Ada Lovelace</h3>", _Site.Part("Default.aspx", "g_1"));
   Assert.Contains("<h3>Alan Turing</h3>", _Site.Part("Default.aspx?AEDVId=3", "g_1"));
   // The id is itself a placeholder, filled from the who query value appended as &who=2.
   Assert.Contains("Grace Hopper", _Site.Show("Contacts", "{who}", "{Title}", "&who=2"));
  }

  [Fact]
  public void AnotherSiteIsOpenedByNameOrUrl() {
   Assert.Contains("Write the notes!", _Site.Show("Tasks", "2", "{Title}!", "&AEDVSite=team"));
   // The other site is named by its full URL, escaped so it stays one query value.
   Assert.Contains("Difference Engine", _Site.Show("Products", "2", "{Title}", "&AEDVSite=" + Uri.EscapeDataString(_Site.Url + "sites/other")));
  }

  [Fact]
  public void TemplatesComeFromFilesOfTheSitesAndTheLayoutsFolder() {
   // Four template sources follow: a bare file name, a name with the "AEDV|" prefix, a
   // site-relative path and a full URL on the other site.
   Assert.Contains("<div class=\"card\">Alan Turing in Manchester</div>", _Site.Show("Contacts", "3", "card.txt"));
   Assert.Contains("<div class=\"feature\">Alan Turing: Inactive</div>", _Site.Show("Contacts", "3", "AEDV|status.txt"));
   Assert.Contains("<h3>Grace Hopper</h3>", _Site.Show("Contacts", "2", "/SiteAssets/contact.txt"));
   Assert.Contains("Product: <b>Analytical Engine</b>", _Site.Show("Products", "1", _Site.Url + "sites/other/SiteAssets/product.txt", "&AEDVSite=" + Uri.EscapeDataString(_Site.Url + "sites/other")));
   // An inline template containing markup comes back HTML-encoded, so the b tags show as text.
   Assert.Contains("&lt;b&gt;Ada Lovelace&lt;/b&gt;", _Site.Show("Contacts", "1", "<b>{Title}</b>"));
   // Given to Configure both when the AEDV_TemplatePath setting is added and, negated, when it is
   // cleared in the finally block.
   Func<bool> fromSite = () => _Site.Show("Contacts", "2", "contact.txt").Contains("<h3>Grace Hopper</h3>");
   try {
    _Site.Configure("<add key='AEDV_TemplatePath' value='/SiteAssets/' />", fromSite);
    Assert.True(fromSite());
   }
   finally {
    _Site.Configure("", () => !fromSite());
   }
  }

  [Fact]
  public void TemplateTagsBecomeIconsLinksAndValues() {
   // One template with every tag; pipes separate pageurl, itemid and who so their values,
   // /Default.aspx, 2 and someone, can be checked in order.
   string part = _Site.Show("Contacts", "2", "[fax][phone][cellphone][mail][fa-user]|[pageurl]|[itemid]|[who][print][email][rating]", "&who=someone");
   foreach (string icon in new[] { "fax.png", "phone.png", "cellphone.png", "mail.png" }) {
    Assert.Contains("src='/_layouts/15/images/DradaBex/" + icon + "'", part);
   }
   Assert.Contains("class='fa fa-user'", part);
   Assert.Contains("|/Default.aspx|2|someone<a id='AEDVprintbutton'", part);
   Assert.Contains("/_layouts/AEFormWebpart/AEForm.aspx?AEFormDialog=mailpage.txt&pageUrl=", part);
   Assert.Contains("/_layouts/15/DradaBex/AERatingControl.aspx?IsDlg=1&list=Contacts&item=2'", part);
  }

  [Fact]
  public void FieldConnectionPicksTheItem() {
   Assert.Contains("Field: Grace Hopper,", _Site.Part("Connections.aspx?ID=2", "g_3"));
  }

  [Fact]
  public void RowConnectionFillsTheTemplateAndTheViewsItemTheRest() {
   Assert.Contains("Row: Grace Hopper, grace@contoso.example, +1 212 555 0102", _Site.Part("Connections.aspx?ID=2", "g_4"));
   // Title matches ID=1, Ada, while the phone is Alan's, item 3, so with SelectedID and a view the
   // other fields come from the selected row.
   Assert.Contains("Row: Ada Lovelace, +44 161 555 0103", _Site.Part("Connections.aspx?ID=1&SelectedID=3&View=7a1e0001-0000-4000-8000-000000000001&AEDVTemplate=" + Uri.EscapeDataString("Row: {Title}, {Phone}"), "g_4"));
   Assert.Contains("Row: Alan Turing in Cambridge", _Site.Part("Connections.aspx?ID=3&SelectedID=5&View=7a1e0002-0000-4000-8000-000000000002&AEDVTemplate=" + Uri.EscapeDataString("Row: {Title} in {Ort}"), "g_4"));
  }

  [Fact]
  public void FilterComboChoiceIsKeptAsTheItem() {
   try {
    // filtercombo=Title makes the edit page render a select of titles; the reset follows before
    // the plain page is checked for having no select.
    _Site.Personalize("g_5", "<Options>filtercombo=Title|thumbnail=80</Options>");
    Assert.Contains("<option value=\"3\">Alan Turing</option>", _Site.Part("Combo.aspx?edit=1", "g_5"));
   }
   finally {
    _Site.Personalize("g_5", null);
   }
   Assert.DoesNotContain("<select", _Site.Part("Combo.aspx", "g_5"));
   // The edit page's form fields are captured so the postback carries them; the combo still lists
   // Alan after the reset.
   Dictionary<string, string> form = _Site.Form("Combo.aspx?edit=1");
   Assert.Contains("<option value=\"3\">Alan Turing</option>", _Site.Part("Combo.aspx?edit=1", "g_5"));
   // Posting value 3 through the combo as event target stores the choice, which the plain page
   // then shows as its item.
   form["__EVENTTARGET"] = "ctl00$Main$g_5$AEDVcombo";
   form["ctl00$Main$g_5$AEDVcombo"] = "3";
   _Site.Post("Combo.aspx?edit=1", form).EnsureSuccessStatusCode();
   Assert.Contains("<h3>Alan Turing</h3>", _Site.Part("Combo.aspx", "g_5"));
  }

  [Fact]
  public void EditedTemplateIsSavedAndUsed() {
   try {
    Assert.Contains("Edit Template..", _Site.Get("Default.aspx"));
    // The event argument is the part id AEDVg_1 followed by the new template text.
    Dictionary<string, string> form = new Dictionary<string, string> { { "__EVENTTARGET", SaveTarget + "Template" }, { "__EVENTARGUMENT", "AEDVg_1<i>{Title}</i> edited" } };
    _Site.Post("Default.aspx", form).EnsureSuccessStatusCode();
    Assert.Contains("<i>Grace Hopper</i> edited", _Site.Part("Default.aspx?AEDVId=2", "g_1"));
   }
   finally {
    // Resetting g_1 drops the saved template so other facts render with the default.
    _Site.Personalize("g_1", null);
   }
  }

  [Fact]
  public void ICalExportAnswersTheEvent() {
   // The item id is the event argument; the [ical:Title,Location] tag names the fields that become
   // SUMMARY and LOCATION.
   Dictionary<string, string> form = new Dictionary<string, string> { { "__EVENTTARGET", "__ICAL" }, { "__EVENTARGUMENT", "2" } };
   HttpResponseMessage answer = _Site.Post("Default.aspx?AEDVList=Events&AEDVId=2&AEDVTemplate=" + Uri.EscapeDataString("[ical:Title,Location]"), form);
   Assert.Equal("text/calendar", answer.Content.Headers.ContentType.MediaType);
   string ics = answer.Content.ReadAsStringAsync().Result;
   // The event's times are given in local time, so the expected stamps pass through Utc before
   // comparing.
   Assert.Contains("DTSTART:" + Utc(new DateTime(2026, 7, 10, 18, 0, 0)), ics);
   Assert.Contains("DTEND:" + Utc(new DateTime(2026, 7, 10, 23, 0, 0)), ics);
   Assert.Contains("SUMMARY:Summer party", ics);
   Assert.Contains("LOCATION:Garden", ics);
   // Posting the same form to the bare page still answers with the event.
   Assert.Contains("SUMMARY:Summer party", _Site.Post("Default.aspx", form).Content.ReadAsStringAsync().Result);
  }

  /// <summary>
  /// Formats a local time as an iCalendar UTC stamp; in a UTC+2 zone 2026-07-10 18:00 becomes
  /// 20260710T160000Z.
  /// </summary>
  static string Utc(DateTime local) {
   return TimeZoneInfo.ConvertTimeToUtc(local, TimeZoneInfo.Local).ToString("yyyyMMdd'T'HHmmss'Z'");
  }

  [Fact]
  public void ViewsAreAuditedAndCounted() {
   // The field connection's part is the only one on its page that counts.
   string page = "Connections.aspx?ID=1&AEDVTemplate=" + Uri.EscapeDataString("[{$Clicks}|{$UniqueViews}|{$Audit}]");
   // Clicks persist between runs, so the current count is read first and the next request must
   // show one more.
   int clicks = int.Parse(Regex.Match(_Site.Part(page, "g_3"), @"\[(\d+)\|").Groups[1].Value);
   Assert.Contains("[" + (clicks + 1) + "|1|ada,]", _Site.Part(page, "g_3"));
   // With stripdomain=0 the viewer is recorded with the domain, contoso\ada, and counts as a
   // second unique view.
   _Site.Part(page + "&AEDVOptions=stripdomain=0", "g_3");
   Assert.Contains("|2|ada,contoso\\ada,]", _Site.Part(page, "g_3"));
  }

  [Fact]
  public void LicenceIsAnEvaluationThatExpiresAndRefusesBadKeys() {
   // Edit mode renders the tool pane with the version and evaluation status.
   string pane = _Site.Get("Default.aspx?edit=1");
   Assert.Contains("Version 2.0.41", pane);
   Assert.Matches("<font color=green>30 day Evaluation period: \\d+ days left</font>", pane);
   try {
    // An install date 40 days back is past the 30-day evaluation, so rendering shows the expiry
    // notice.
    _Site.Personalize("g_2", "<InstallDate>" + DateTime.Now.AddDays(-40).ToString("s") + "</InstallDate>");
    Assert.Contains("30 day Evaluation period has expired!", _Site.Show("Contacts", "1", "{Title}"));
    // This key is refused and the item's title is not rendered.
    _Site.Personalize("g_2", "<LicenseKey>AEDV-2-1-2-3-4</LicenseKey>");
    string refused = _Site.Show("Contacts", "1", "{Title}");
    Assert.Contains("Invalid License Key<br><b>", refused);
    Assert.DoesNotContain("Ada Lovelace", refused);
   }
   finally {
    _Site.Personalize("g_2", null);
   }
  }

  [Fact]
  public void PageOptionsDisableTraceAndStyleThePart() {
   // AEdisabled=1 suppresses the part's output.
   Assert.DoesNotContain("Ada", _Site.Part("Default.aspx?AEdisabled=1", "g_1"));
   // Script and style come from the Options property, not from the URL's options.
   string page = _Site.Get("Default.aspx?AEDVId=2&aetrace=1&ribbon=0&AEDVOptions=" + Uri.EscapeDataString("css=.x{color:red}$javascript=var who='{Title}';"));
   // aetrace=1 lists the options read, yet the css and script passed in the URL are not applied.
   Assert.Contains("<li>Option css=.x{color:red}", page);
   Assert.DoesNotContain("var who='Grace Hopper'", page);
   Assert.DoesNotContain(".x{color:red} #s4-ribbonrow", page);
   try {
    // Set through the Options property, the same css and script are applied, with {Title} in the
    // script filled from the item.
    _Site.Personalize("g_2", "<Options>dashicons=1|hide=1|css=.x{color:red}|javascript=var who='{Title}';</Options>");
    page = _Site.Get("Default.aspx?AEDVList=Contacts&AEDVId=2&ribbon=0&useragent=chrome/99");
    Assert.Contains("<script type='text/javascript'>var who='Grace Hopper';</script>", page);
    Assert.Contains(".x{color:red} #s4-ribbonrow {display:none} .ms-dlgContent {position:fixed !important}", page);
    Assert.Contains("dashicons.min.css", page);
    Assert.DoesNotContain("Alan", _Site.Show("Contacts", "3", "{Title}", "&s=search"));
   }
   finally {
    _Site.Personalize("g_2", null);
   }
  }
 }
}
