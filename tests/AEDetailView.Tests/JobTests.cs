using System.Collections.Generic;
using Xunit;

namespace DradaBex.Tests {

 // One short test a job, through the web part as the example host runs it.
 [Collection("site")]
 public class JobTests {
  ExampleSite _Site;

  public JobTests(ExampleSite site) { _Site = site; }

  [Fact]
  public void ItemDetailViewFillsTheTemplateFromTheItem() {
   string part = _Site.Part("Default.aspx?AEDVId=2", "g_1");
   Assert.Contains("<h3>Grace Hopper</h3>", part);
   Assert.Contains("mailto:grace@contoso.example", part);
   Assert.Contains("+1 212 555 0102", part);
   Assert.Contains("Active: Compilers", part);
   Assert.Contains("New York", part);
   Assert.Contains("Team meeting at Room 1", _Site.Part("Default.aspx?AEDVList=Events&AEDVId=1&AEDVTemplate={Title} at {Location}", "g_2"));
  }
 }
}
