/*
 * Checks the rules the jobs build on: field formatting, links for lookups, users and attachments,
 * tag expansion, how the item is chosen and how errors are worded. Each fact renders through the
 * shared ExampleSite fixture and compares substrings; Options builds the escaped AEDVOptions query
 * suffix and Tail strips a part's opening tag for exact comparisons. Facts that personalize part
 * g_2 reset it in a finally block.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace DradaBex.Tests {

 // The rules, branches and error paths that the jobs rest on, related cases grouped.
 [Collection("site")]
 public class RuleTests {
  /// <summary>
  /// Shared with JobTests through the "site" collection.
  /// </summary>
  ExampleSite _Site;

  public RuleTests(ExampleSite site) { _Site = site; }

  /// <summary>
  /// Escapes the whole option string so characters such as =, &lt;, &gt; and $ reach the part as
  /// one value; "default=2" becomes "&amp;AEDVOptions=default%3D2".
  /// </summary>
  static string Options(string options) {
   return "&AEDVOptions=" + Uri.EscapeDataString(options);
  }

  [Fact]
  public void FieldTypesAreFormatted() {
   // Values are joined by # so each formatted one can be found between neighbours;
   // multichoiceseparator puts " + " between the chosen Skills.
   string part = _Site.Show("Contacts", "1", "{Homepage}#{Homepage/raw}#{Photo/picture:60}#{Skills}#{Salary/0.00}#{Birthday/yyyy-MM-dd HH:mm}#{Active/On;Off}#{Active}#{Department}#{Age/mask=([v])}#[Status:has status]{Status}#{Greeting}#{Bio}#{$EMail/plain}", Options("multichoiceseparator= + "));
   Assert.Contains("<a class=AEDVlink href='http://ada.contoso.example/'> Ada's page</a>#http://ada.contoso.example/#", part);
   Assert.Contains("src='/_layouts/15/images/DradaBex/Avatar.gif' class=AEDVpicture style='max-width:60px;", part);
   // Salary 1234.5 with 0.00 gives 1234.50, mask=([v]) wraps Age 36 as (36), and the Status block
   // shows its text because Status has a value.
   Assert.Contains("#Math + Poetry#1234.50#1815-12-10 09:30#On#Yes#Research; Math#(36)#has statusActive#Hello Ada#Analyst<h2>Early life</h2>", part);
   Assert.Contains("#<a href='mailto:ada@contoso.example'>ada@contoso.example</a>", part);
   // Without a format a false Yes/No field reads No.
   Assert.Contains("#No#", _Site.Show("Contacts", "2", "#{Active}#"));
   // Grace has no photo, so the Photo block and field both render empty, leaving only the two #.
   Assert.Equal("##", Tail(_Site.Show("Contacts", "2", "#[Photo:picture]{Photo}#")));
  }

  [Fact]
  public void LookupsUsersAndAttachmentsAreLinked() {
   string part = _Site.Show("Contacts", "1", "{City/joinfield=Cities,Beschreibung}#{Projects}#{Projects/local}#{Projects/file}#{Team/email}#{Team/e-mail}#{Attachments/thumbnail:50}#[files]#[videos]");
   Assert.Contains("City on the lake#", part);
   Assert.Contains("url:'" + _Site.Url + "Projects/DispForm.aspx?ID=2', title:'Details'", part);
   // /local links each project to this page by its id, while /file links the project's document.
   Assert.Contains("#<a href='/Default.aspx?AEDVId=1'>Engine</a>, <a href='/Default.aspx?AEDVId=2'>Notes</a>#", part);
   Assert.Contains("#<a href='/Projects/engine.docx' target=_blank>Engine</a>", part);
   Assert.Contains("<span class=AEDVuser>Alan Turing</span><br><span class=AEDVemail>alan@contoso.example</span>#", part);
   Assert.Contains("href='mailto:alan@contoso.example'", part);
   Assert.Contains("src='" + _Site.Url + "Lists/Contacts/Attachments/1/portrait.png' class=AEDVpicture height=50", part);
   Assert.Contains("Attachments/1/cv.docx' target=_blank title='view attachment..'><img src='/_layouts/images/lg_icdocx.png' border=0 /> cv.docx</a>", part);
   Assert.Contains("<video width='100%' controls><source src='" + _Site.Url + "Lists/Contacts/Attachments/1/intro.mp4'>", part);
   // Without a photo the manager's picture falls back to the avatar image.
   Assert.Contains("<img class=AEDVpicture src='/_layouts/15/images/DradaBex/Avatar.gif' width=48 />", _Site.Show("Contacts", "2", "{Manager/photo}"));
  }

  [Fact]
  public void TemplateTagsBuildTabsAccordionButtonsVideoTocAndWikiLinks() {
   // Options are separated by $ here; the wikilink option fills {Status} per linked item.
   string page = _Site.Get("Default.aspx?AEDVList=Contacts&AEDVId=1" + Options("tabactivebackground=red$toc=1$wiki=Title$wikilink=&x={Status}$wikitooltip=Status")
    + "&AEDVTemplate=" + Uri.EscapeDataString("[tabs:One;Two][[Acc:inside]]{Notes}[button:http://x.example/a|Go|newtab][button:/b|Dlg|dialog][button:/c|Here][video:http://vimeo.com/1|400|300|autoplay][toc]{Bio}[edit:Edit it|Author][add:Add one|Title]"));
   Assert.Contains("id=AEDVtab2 onclick='AEDVTabClick(2)'", page);
   Assert.Contains("document.getElementById('AEDVtab'+n).style.backgroundColor='red';", page);
   Assert.Contains("<script type='text/javascript'>AEDVHideTabs();AEDVTabClick(1);</script>", page);
   Assert.Contains("<div class=AEDVaccordion>Acc</div><div class=AEDVpanel>inside</div>", page);
   // Alan's title in the text becomes a link whose tooltip and x value come from his Status,
   // Inactive.
   Assert.Contains("<a title='Inactive..' class=AEwikilink href='/Default.aspx?AEDVId=3&x=Inactive'>Alan Turing</a>", page);
   Assert.Contains("onclick=\"window.open('http://x.example/a');\">Go</div>", page);
   Assert.Contains("showModalDialog({url:'/b', title:'Dlg'})}tdql1();;\">Dlg</div>", page);
   Assert.Contains("onclick=\"window.location.href='/c';\">Here</div>", page);
   Assert.Contains("<iframe src='http://vimeo.com/1?autoplay=1' width='400' height='300'", page);
   // With toc=1 the headings in Bio get anchors, so Early life is AEDVanchor1 and Work
   // AEDVanchor2.
   Assert.Contains("<ul class=AEtoc><li class=AEtocitem><a class=AEtoclink href='#AEDVanchor1'>Early life</a></li>", page);
   Assert.Contains("<h2><a id=AEDVanchor2 class=AEanchor>Work</a> <a class=AEtop href='#aetop'>^top</a></h2>", page);
   Assert.Contains("url:'/Lists/Contacts/EditForm.aspx?ID=1', title:'Edit'", page);
   Assert.Contains("url:'/Lists/Contacts/NewForm.aspx?Title=Ada Lovelace', title:'Add new item'", page);
   Assert.Contains("<video width='320' height='240'  controls><source src='/v.mp4'>", _Site.Show("Contacts", "2", "[video:/v.mp4|320|240]"));
   // The edit tag renders nothing for item 2 here, so the tail is empty.
   Assert.Equal("", Tail(_Site.Show("Contacts", "2", "[edit:Edit it|Author]")));
  }

  [Fact]
  public void ItemIsChosenByColumnQueryViewDefaultTopExternalIdOrControl() {
   // listcolumn matches the id against a column, so Title "Alan Turing" and Age 41 both find Alan.
   Assert.Contains("Alan Turing", _Site.Show("Contacts", "Alan Turing", "{Title}", Options("listcolumn=Title")));
   Assert.Contains("Alan Turing", _Site.Show("Contacts", "41", "{Title}", Options("listcolumn=Age")));
   // {id} in the CAML query is replaced by the given id, here 85.
   string byAge = "caml=<Where><Eq><FieldRef Name='Age' /><Value Type='Text'>{id}</Value></Eq></Where>";
   Assert.Contains("Grace Hopper", _Site.Show("Contacts", "85", "{Title}", Options(byAge)));
   string byStatus = "caml=<Where><Eq><FieldRef Name='Status' /><Value Type='Text'>{status}</Value></Eq></Where>";
   // {status} is filled from the status query value, matching Inactive.
   Assert.Contains("Alan Turing", _Site.Show("Contacts", "", "{Title}", "&status=Inactive" + Options(byStatus)));
   Assert.Contains("Grace Hopper", _Site.Show("Contacts", "", "{Title}", Options("default=2")));
   Assert.Contains("Fabrikam!", _Site.Show("Customers", "__bk410025", "{Company}!"));
   // The list can be named by its id instead of its title.
   Assert.Contains("Grace Hopper", _Site.Show("5c0e0002-0000-4000-8000-000000000002", "2", "{Title}"));
   try {
    // Item "top" takes the first row of the view named in the options.
    _Site.Personalize("g_2", "<Item>top</Item>");
    Assert.Contains("Alan Turing", _Site.Part("Default.aspx?AEDVList=Contacts&AEDVTemplate={Title}" + Options("view=Inactive"), "g_2"));
    // A bracketed name picks the item from that posted control; without the post the bracket text
    // is reported as an invalid id.
    _Site.Personalize("g_2", "<Item>[Pick]</Item>");
    Dictionary<string, string> form = new Dictionary<string, string> { { "__EVENTTARGET", "ctl00$Pick" }, { "__EVENTARGUMENT", "" }, { "ctl00$Pick", "3" } };
    Assert.Contains("Alan Turing", _Site.Post("Default.aspx?AEDVList=Contacts&AEDVTemplate={Title}", form).Content.ReadAsStringAsync().Result);
    Assert.Contains("List ID not valid:[Pick]", _Site.Part("Default.aspx?AEDVList=Contacts&AEDVTemplate={Title}", "g_2"));
   }
   finally {
    _Site.Personalize("g_2", null);
   }
  }

  [Fact]
  public void ErrorsAreWorded() {
   // This query matches no contact, so the default not-found text appears unless notfound replaces
   // it.
   string none = "caml=<Where><Eq><FieldRef Name='Status' /><Value Type='Text'>Retired</Value></Eq></Where>";
   Assert.Contains("No such record!", _Site.Show("Contacts", "", "{Title}", Options(none)));
   Assert.Contains("Nobody here", _Site.Show("Contacts", "", "{Title}", Options(none + "|notfound=Nobody here")));
   Assert.Contains("List ID not valid:abc", _Site.Show("Contacts", "abc", "{Title}"));
   Assert.Contains("Site Name Error:", _Site.Show("Tasks", "1", "{Title}", "&AEDVSite=nosuch"));
   Assert.Contains("<br>Template File not found: ", _Site.Show("Contacts", "1", "nosuch.txt"));
   try {
    // An empty Template property yields the prompt to define one.
    _Site.Personalize("g_2", "<Template></Template>");
    Assert.Contains("Please define the Field Template!", _Site.Part("Default.aspx?AEDVList=Contacts&AEDVId=1", "g_2"));
   }
   finally {
    _Site.Personalize("g_2", null);
   }
  }

  // What a part wrote after its opening tag.
  static string Tail(string part) {
   // Cuts after the first >, so text with no tag keeps everything; the rest is trimmed.
   return part.Substring(part.IndexOf('>') + 1).Trim();
  }
 }
}
