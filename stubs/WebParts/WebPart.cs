// Stand-in for the Web Parts framework's WebPart, which Mono's System.Web leaves unfinished:
// compiled into the web part's own assembly, where it wins over System.Web's (design.md says why).
using System;
using System.Web.UI;

namespace System.Web.UI.WebControls.WebParts {

 public abstract class WebPart : Panel, INamingContainer {
  string _Title = "";

  public virtual string Title {
   get { return _Title; }
   set { _Title = value ?? ""; }
  }

  public virtual EditorPartCollection CreateEditorParts() {
   return new EditorPartCollection();
  }

  // The page's manager keeps the [Personalizable] properties for later requests.
  protected void SetPersonalizationDirty() {
   WebPartManager manager = WebPartManager.GetCurrentWebPartManager(Page);
   if (manager != null) manager.Save(this);
  }

  // The saved values go over those that the page's markup set.
  protected override void OnInit(EventArgs e) {
   base.OnInit(e);
   WebPartManager manager = WebPartManager.GetCurrentWebPartManager(Page);
   if (manager != null) manager.Load(this);
  }
 }
}
