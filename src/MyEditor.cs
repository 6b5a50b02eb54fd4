/*
 * Renders a read-only editor panel for the AE Detail View web part, showing credits, the version
 * and a details link, plus license text when present. It edits no properties, so syncing does
 * nothing and applying always reports success.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;

namespace DradaBex
{
    public class MyEditor : EditorPart
    {
        protected override void RenderContents(System.Web.UI.HtmlTextWriter writer)
        {
            writer.Write("AE Detail View Web Part<br>&copy; 2021 <a href='http://www.contoso.example/sharepoint' title='Contoso Labs Sharepoint Homepage'>CONTOSO LABS</a>");
            writer.Write("<br><span style='color:gray'>Version " + AEDetailView.version + "</span>");    
           
            writer.Write("&nbsp;<a href='http://www.contoso.example/apps/page.asp?Q=5805' target=_blank>(Details..)</a>");
            // The green license line is written only when the static licenseInfo text on
            // AEDetailView is non-empty.
            if (AEDetailView.licenseInfo != "")
            {
                writer.Write("<br/><font color=green>" + AEDetailView.licenseInfo + "</font>");
            }
            
        }

        public override void SyncChanges()
        { }

        public override bool ApplyChanges()
        {
            // Returning true tells the web part framework the apply step succeeded, since there is
            // nothing to validate or save.
            return true;
        }
    }
}
