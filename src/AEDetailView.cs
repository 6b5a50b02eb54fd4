/*
 * Renders one SharePoint list item, or one row from a connected web part, through an HTML template
 * in which {Field} tokens become formatted field values and bracket tags such as [tabs:], [edit:],
 * [ical] or [[...]] become markup and script. CreateChildControls reads the disable and trace
 * switches, builds the optional filter dropdown and stores a template posted back from the edit
 * dialog. OnPreRender binds that dropdown, saves a newly picked ItemID in edit mode, pulls the
 * connected row and decides which item ID to show. RenderContents parses the options, loads the
 * template, checks a license key and fills in the item's values. Most HTML is collected in lit and
 * written once near the end, while dmp gathers trace lines shown only when tracing is on.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Text;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

using System.Configuration;

namespace DradaBex {

 /// <summary>
 /// A personalizable web part whose browsable properties are set by page authors; the hidden ItemID
 /// and InstallDate properties are written by the part itself through SetPersonalizationDirty.
 /// </summary>
 public class AEDetailView : System.Web.UI.WebControls.WebParts.WebPart {
  /// <summary>
  /// Only shown in the trace output.
  /// </summary>
  public const string version = "2.0.41";
  /// <summary>
  /// Empty means the current web. A value starting with "http" opens another site collection, and
  /// any other value is opened as a sub-web of the current site. The AEDVSite query parameter is
  /// used when this is empty.
  /// </summary>
  protected string _SiteName="";
  [Personalizable]
  [WebBrowsable(true),WebDisplayName("Site Name"),WebDescription("Enter the name of the site")]
  public string SiteName
  {
   get { return _SiteName;}
   set { _SiteName = value;}
  }
  /// <summary>
  /// Either a list title or a 36-character GUID string containing '-'. The AEDVList query parameter
  /// is used when this is empty.
  /// </summary>
  protected string _ListName="";
  [WebBrowsable(true),WebDisplayName("List Name"),WebDescription("Enter the name of the list")]
  [Personalizable]
  public string ListName
  {
   get { return _ListName;}
   set { _ListName = value;}
  }

  /// <summary>
  /// Used only when neither the AEDVId query parameter nor a field connection supplies an ID.
  /// "[name]" reads the posted form control whose key ends with name, "{param}" reads that query
  /// parameter, and "top" takes the first item a query or view returns.
  /// </summary>
  protected string _Item="";
  [WebBrowsable(true),WebDisplayName("List Item"),WebDescription("optionally enter the ID of the List Item to be displayed")]
  [Personalizable]
  public string Item
  {
   get { return _Item;}
   set { _Item = value;}
  }

  /// <summary>
  /// The template text, or a file name ending in ".txt". Posted edits store line breaks as ´, and
  /// rendering strips that character again before any token is replaced.
  /// </summary>
  protected string _Template="";
  [Personalizable]
  [WebBrowsable(true),WebDisplayName("Field Template"),WebDescription("Enter the fields (surrounded by curly braces). You can embed HTML tags and CSS styles to freely format the text")]
  public string Template
  {
   get { return _Template;}
   set { _Template = value;}
  }

  /// <summary>
  /// Appended after the built-in .AEButton rules in the style block written at the end of
  /// RenderContents.
  /// </summary>
  protected string _Css="";
  [WebDisplayName("Web Part CSS Styles"),WebBrowsable(true),Personalizable]
  [WebDescription("Enter the optional CSS styles to be applied")]
  public string Css
  {
   get { return _Css;}
   set { _Css = value;}
  }

  /// <summary>
  /// When true, or when Template is empty, users with AddAndCustomizePages get an Edit Template
  /// link that opens the template in a dialog.
  /// </summary>
  protected bool _EditButton = false;
  [Personalizable]
  [WebBrowsable(true),WebDisplayName("Show Template Edit Button"),WebDescription("display or hide the Template Edit button for page authors")]
  public bool EditButton
  {
   get { return _EditButton;}
   set { _EditButton = value;}
  }

  /// <summary>
  /// Pipe-separated name=value pairs parsed in RenderContents. CreateChildControls and OnPreRender
  /// also scan the raw text for hide=1, filtercombo=, dashicons= and a leading trace=1.
  /// </summary>
  protected string _Options = "";
  [WebBrowsable(true),WebDisplayName("Options"),WebDescription("Enter any additional optional web part options as needed"),Personalizable]
  public string Options
  {
   get { return _Options;}
   set { _Options = value;}
  }

  /// <summary>
  /// First source of the license key; the AEDV and AEWB app settings and then the License.txt file
  /// are tried after it.
  /// </summary>
  protected string _LicenseKey = "";
  [WebDisplayName("License Key"),WebDescription("Enter your Product License Key"),Personalizable,WebBrowsable(true)]
  public string LicenseKey
  {
   get { return _LicenseKey;}
   set { _LicenseKey = value;}
  }

  /// <summary>
  /// Not shown in the tool pane. Holds the item chosen in the filter dropdown and is the fallback
  /// ID when nothing else supplies one.
  /// </summary>
  protected int _ItemID = 0;
  [Personalizable]
  [WebBrowsable(false),WebDisplayName("List Item")]
  public int ItemID
  {
   get { return _ItemID;}
   set { _ItemID = value;}
  }

  /// <summary>
  /// Stamped on the first PreRender that finds it at DateTime.MinValue while no AEDV app setting
  /// exists; trial days are counted from it.
  /// </summary>
  protected DateTime _InstallDate;
  [Personalizable]
  [WebBrowsable(false),WebDisplayName("Install Date")]
  public DateTime InstallDate
  {
   get { return _InstallDate;}
   set { _InstallDate = value;}
  }

  /// <summary>
  /// Buffer for the rendered template, styles and scripts. It is written after the edit button and
  /// before javaScriptAfter and the trace list.
  /// </summary>
  string lit = "";
  /// <summary>
  /// Static, so every instance in the process shares it; the license check overwrites it on each
  /// render.
  /// </summary>
  public static string licenseInfo = "";
  /// <summary>
  /// Trace list items. They are written inside a &lt;ul&gt; at the very end, or on the not-found
  /// paths, only when trace is on.
  /// </summary>
  string dmp = "";
  /// <summary>
  /// Read in OnPreRender but set only in RenderContents, when a key query parameter is present.
  /// </summary>
  bool isAspxDialog = false;
  bool trace = false;
  bool isDisabled = false;
  /// <summary>
  /// Chosen in OnPreRender and then overridden in RenderContents by the itemid option, "{param}"
  /// indirection, the dropdown fallback or the default option.
  /// </summary>
  string listItemID = "";
  /// <summary>
  /// "AEDV" plus the control ID. The template-save script puts it in front of the posted text, so
  /// CreateChildControls only applies arguments meant for this part.
  /// </summary>
  string webPartID = "";
  DropDownList filterCombo;
  bool hasFilterCombo = false;
  bool wpEditing=false;
  /// <summary>
  /// Set by the dropdown's change event during postback; 0 means no new choice was made this
  /// request.
  /// </summary>
  int newItemID = 0;

  /// <summary>
  /// Static and counting across every instance in the process. wpInstance keeps its value modulo
  /// 1000 as a suffix for the edit dialog's script function names, so several parts on one page get
  /// distinct functions.
  /// </summary>
  static int AEDVInstanceCounter = 0;
  /// <summary>
  /// Major build number of the farm, assigned in RenderContents. 15 and 16 change layout and icon
  /// paths, and 15 and above switch to the newer photo and dialog handling.
  /// </summary>
  int SPVersion;
  int wpInstance = 0;

  /// <summary>
  /// Supplies a single MyEditor part whose ID is built from this part's ID, which keeps it unique
  /// when the page has several of these parts.
  /// </summary>
  public override EditorPartCollection CreateEditorParts()
  {
   ArrayList editors = new ArrayList();
   MyEditor ed1 = new MyEditor();
   ed1.ID = this.ID + "_editorPart";
   editors.Add(ed1);
   return new EditorPartCollection(editors);
  }

  /// <summary>
  /// The value received over a field connection. When set, it takes precedence over AEDVId and
  /// disables the "top" item rule.
  /// </summary>
  private string myConnectedField = "";
  private IWebPartField myFieldProvider;
  private IWebPartRow myRowProvider;
  /// <summary>
  /// Ignores null and DBNull, so an empty connection leaves the previous value in place. The cast
  /// to string throws if the provider sends any other type.
  /// </summary>
  private void ReceiveField (object objField)
  {
   if (objField != null && !(objField is System.DBNull))
   {
    this.myConnectedField = (string)objField;
    dmp += "<li>ID received via connection=" + myConnectedField;
   }
  }

  /// <summary>
  /// Asks the provider for its value at once through ReceiveField; whether the callback runs right
  /// away is up to the provider.
  /// </summary>
  [ConnectionConsumer("Field","MyFieldConsumer")]
  public void SetConnectionInterface(IWebPartField fieldProvider)
  {
   myFieldProvider = fieldProvider;
   fieldProvider.GetFieldValue(new FieldCallback(ReceiveField));
   dmp += "<li>FieldConsumer is connected";
  }

  /// <summary>
  /// Row delivered by the row provider. RenderContents skips the row path while it is null.
  /// </summary>
  DataRowView myDRV;
  private void GetRowData(object rowData) {
   myDRV = (DataRowView) rowData;
  }

  /// <summary>
  /// Only keeps the provider; the row is requested later in OnPreRender.
  /// </summary>
  [ConnectionConsumer("RowProvider","MyRowConsumer")]
  public void SetConnectionInterface(IWebPartRow provider)
  {
   myRowProvider = provider;
  }

  /// <summary>
  /// Runs during postback event handling, before OnPreRender compares newItemID with ItemID. The
  /// value comes from the ID column bound as DataValueField.
  /// </summary>
  private void FilterCombo_SelectedIndexChanged(object sender, EventArgs e) {
   DropDownList cb = (DropDownList)sender;
   newItemID = int.Parse(cb.SelectedValue);
   if (trace) dmp += "<li><b>FilterComboChanged</b><br>Value=" + newItemID;
  }

  protected override void CreateChildControls() {
   // Disabled through the AEdisabled=1 query parameter or a title ending in "/disabled"; every
   // later phase returns early on isDisabled.
   isDisabled = (Page.Request.QueryString["AEdisabled"]=="1" || Title.EndsWith("/disabled"));
   if (isDisabled) return;

   // Any non-empty aetrace value turns tracing on, but in Options only a leading "trace=1" does
   // here. The option parser in RenderContents can still switch it later.
   string traceQS = HttpContext.Current.Request.QueryString["aetrace"];
   trace = !string.IsNullOrEmpty(traceQS) || _Options.StartsWith("trace=1");
   if (trace) dmp += "<li><b>CreateChildControls</b>";

   AEDVInstanceCounter++;
   wpInstance = AEDVInstanceCounter % 1000;
   webPartID="AEDV" + ID;
   // With hide=1 the part shows only on a first GET without an "s" query parameter, and stays
   // disabled on postbacks.
   if (_Options.Contains("hide=1")) {
    if (Page.IsPostBack || HttpContext.Current.Request.QueryString["s"]!=null) {
     isDisabled=true; return;
    }
   }
   hasFilterCombo = _Options.Contains("filtercombo=");
   // The dropdown is created on every request, including postbacks, so its view state and change
   // event are restored. It stays hidden until OnPreRender knows whether the page is in edit mode.
   if (hasFilterCombo) {
    try {
     if (trace) dmp += "<li>ItemID property=" + _ItemID;
     filterCombo = new DropDownList();
     filterCombo.ID="AEDVcombo";
     filterCombo.CssClass="UserInput AEFilterDropdown";
     filterCombo.AutoPostBack = true;
     filterCombo.EnableViewState = true;
     filterCombo.SelectedIndexChanged += new EventHandler(FilterCombo_SelectedIndexChanged);
     Controls.Add(filterCombo);
     filterCombo.Visible = false;
    }
    catch (Exception ex) {
     lit += "<br>Dropdown Error:" + ex.Message;
    }
   }
   if (trace) dmp += "<li>cursel=" + ViewState["AELScursel"];
   // Handles the template-save postback. The save script sends __EVENTARGUMENT as webPartID
   // followed by the text, and __EVENTTARGET as a fixed 85-character control path followed by the
   // property name.
   if (Page.IsPostBack) {
    string sender = HttpContext.Current.Request["__EVENTTARGET"];
    string args = HttpContext.Current.Request["__EVENTARGUMENT"];
    if (trace) dmp += "<li>EventTar=" + sender + "|" + args + "|" + ViewState["AELScursel"];
    if (sender.Contains(this.ID) && trace) {
     dmp += "<br>local postback";
    }
    if (args.StartsWith(webPartID)) {
     // The prefix in the save script is 85 characters long, so for a target ending in "Template"
     // this yields "Template".
     string prop = sender.Substring(85);
     if (trace) dmp += "<br>..updating:" + prop;
     string val = args.Substring(webPartID.Length);
     // Line breaks are stored as ´. The renderer strips that character, and the edit dialog turns
     // it back into a line break.
     val = val.Replace(Environment.NewLine,"´");
     // Only the Template property is ever assigned, but the personalization is marked dirty for
     // any matching argument.
     if (prop == "Template") Template = val;
     SetPersonalizationDirty();
    }
   }
   CssClass="AEDV AEWebpart";
  }

  protected override void OnPreRender(EventArgs e) {
   if (isDisabled) return;
   if (trace) dmp += "<li><b>OnPreRender</b>";
   // The dropdown is bound only on a first GET; on postbacks its items come back from view state.
   // The 12 characters skipped are "filtercombo=", so "filtercombo=Status|x=1" gives the column
   // Status.
   if (hasFilterCombo && !Page.IsPostBack) {
    if (trace) dmp += "<li>Load Combo..";
    int p = _Options.IndexOf("filtercombo=");
    string colname = _Options.Substring(p+12).Split('|')[0];
    // Title is bound straight from the item collection; any other column is taken from
    // GetDataTable so that DataTextField can name it.
    if (colname=="Title") {
     filterCombo.DataSource = SPContext.Current.Web.Lists[_ListName].Items;
    }
    else {
     filterCombo.DataSource = SPContext.Current.Web.Lists[_ListName].Items.GetDataTable();
    }
    filterCombo.DataValueField="ID";
    filterCombo.DataTextField=colname;
    filterCombo.DataBind();
    // Preselects the stored item so the dropdown shows the current choice.
    if (_ItemID>0) filterCombo.SelectedValue=_ItemID.ToString();
   }

   if (!isAspxDialog) {
    bool isInEditor = false;
    try {
     // A WebPartManager means the part sits on a web part page. Edit mode is true only in
     // EditDisplayMode, and only then is the dropdown shown.
     WebPartManager spWebPartManager = WebPartManager.GetCurrentWebPartManager(this.Page);
     isInEditor = (spWebPartManager != null);
     if (isInEditor) {
      wpEditing = (spWebPartManager.DisplayMode == WebPartManager.EditDisplayMode);
     }
     if (trace) dmp += "<li>wpManager=" + wpEditing;
     if (hasFilterCombo) filterCombo.Visible = wpEditing;
     if (isInEditor) {
      //Check if user selected a new combo value
      if (newItemID>0 && newItemID!=_ItemID) {
       ItemID = newItemID; SetPersonalizationDirty();
       if (trace) dmp+="<li>updating ID..";
      }
     }
    }
    catch (Exception ex) {
     lit+="Web Part Manager:" + ex.Message;
    }
    string AEDV = System.Configuration.ConfigurationSettings.AppSettings["AEDV"];
    // First-run stamp of the trial start. It is persisted only in the editor and never stamped
    // while the AEDV app setting holds a key.
    if ((DateTime.MinValue==_InstallDate)&&string.IsNullOrEmpty(AEDV)) {
     _InstallDate = System.DateTime.Now;
     if (isInEditor) SetPersonalizationDirty();
    }
    // Pulls the connected row now, so myDRV is filled before RenderContents reads it.
    if (myRowProvider != null) myRowProvider.GetRowData(new RowCallback(GetRowData));
   }

   CssRegistration.Register("//maxcdn.bootstrapcdn.com/font-awesome/4.7.0/css/font-awesome.min.css");
   if (_Options.Contains("dashicons=")) {
    CssRegistration.Register("//developer.wordpress.org/wp-includes/css/dashicons.min.css");
   }

   // Order of precedence: the AEDVId query parameter, then the field connection, then the Item
   // property.
   listItemID = HttpContext.Current.Request.QueryString["AEDVId"];
   if (!string.IsNullOrEmpty(myConnectedField)) listItemID = myConnectedField;
   if (string.IsNullOrEmpty(listItemID)) listItemID=_Item;
   string controlID = "";
   // "[ddlProject]" gives the control ID "ddlProject".
   if (listItemID.StartsWith("[")) {
    controlID = listItemID.Substring(1).Replace("]","");
   }
   if (trace) dmp += "<li>PreValue=" + ViewState["sender"];
   // On a postback whose target contains that control ID (but not at index 0), every form key
   // ending with it is read; the last match wins and is stored in ViewState. A postback from any
   // other control reuses the stored value. ViewState written here is still saved, because saving
   // happens after PreRender.
   if (Page.IsPostBack && !string.IsNullOrEmpty(controlID)) {
    string sender = HttpContext.Current.Request["__EVENTTARGET"];
    if (trace) dmp += "<li>EventTar=" + sender;
    int pos2 = sender.IndexOf(controlID);
    if (pos2>0) {
     foreach(string key in HttpContext.Current.Request.Form.AllKeys)
     {
      string val = HttpContext.Current.Request.Form[key];
      if (trace && val.Contains("$")) dmp += "<br>Key:" + key + "=" + val;
      if (key.EndsWith(controlID)) {
       listItemID = val;
       ViewState["sender"]=val;
       if (trace) dmp += "<br>Control found:" + val;
      }
     }
    }
    else {
     if (trace) dmp += "<br>using previous value..";
     if (ViewState["sender"]!=null) listItemID = ViewState["sender"].ToString();
    }
   }
  }

  protected override void RenderContents(HtmlTextWriter writer) {
   if (isDisabled) return;
   if (trace) dmp += "<li><b>Render</b>";
   string strListColumn = "";
   string javaScript = "";
   string notFoundMessage = "No such record!";
   string thumbnailWidth = "100";
   string strWikiColumn = "";
   string rowlimit = "";
   string strWikiLink = "";
   string strWikiToolTip = "";
   string strCamlQuery = "";
   string style = "";
   string strViewName = "";
   string javaScriptAfter = "";
   string strTabActive = "orange";
   string strTabText = "white";
   string strTabInactive = "silver";
   string strTabInactiveText = "white";
   bool officeWebApps = false;
   bool fileIconSize = false;
   bool breaks = true;
   bool embedPhoto = false;
   bool stripDomain = true;
   bool auditList = true;
   string fontAwesomeIconStyle = "font-size:16px;color:#70c020;min-width:16px;text-align:center";
   string strDefault = "";
   string multichoiceSeparator = ", ";
   string mailTemplate = "mailpage.txt";
   string pictureTooltip = "open picture..";
   bool tocOption = false;
   // Options in the AEDVOptions query parameter replace the property, with '$' standing for '|'.
   string strOptions = HttpContext.Current.Request.QueryString["AEDVOptions"];
   bool authorOptions = string.IsNullOrEmpty(strOptions); //the URL's options set no script or style
   if (authorOptions) strOptions=_Options; else strOptions = strOptions.Replace("$","|");
   string[] optvalues = strOptions.Split('|');
   // Each entry is split at its first '=' and the name is matched in lower case. An entry without
   // '=' keeps an empty value, unknown names are ignored and later entries overwrite earlier ones.
   // "notfound=Gone|linebreaks=0" sets the not-found text to "Gone" and turns line-break
   // conversion off.
   for(int j=0; j<optvalues.Length; j++) {
    string opt = optvalues[j];
    string val = "";
    int p = opt.IndexOf("=");
    if (p>0) {
     val = opt.Substring(p+1);
     opt = opt.Substring(0,p);
    }
    switch (opt.ToLower()) {
     case "listcolumn": strListColumn = val; break;
     case "notfound" : notFoundMessage = val; break;
     case "css": if (authorOptions) style = val; break;
     // An itemid option overrides the ID chosen in OnPreRender.
     case "itemid": listItemID = val; break;
     case "javascript": if (authorOptions) javaScript = val; break;
     case "javascriptafter": if (authorOptions) javaScriptAfter = val; break;
     case "thumbnail": thumbnailWidth = val; break;
     case "wiki": strWikiColumn = val; break;
     case "wikilink": strWikiLink = val; break;
     case "wikitooltip": strWikiToolTip = val; break;
     case "caml": strCamlQuery = val; break;
     case "view": strViewName = val; break;
     case "tabs": break;
     case "rowlimit": rowlimit = val; break;
     case "tabactivebackground": strTabActive = val; break;
     case "tabinactivebackground": strTabInactive = val; break;
     case "tabactivecolor": strTabText = val; break;
     case "tabinactivecolor": strTabInactiveText = val; break;
     case "officewebapps": officeWebApps = val=="1"; break;
     case "fileiconsize": fileIconSize = val=="1"; break;
     case "linebreaks": breaks = val=="1"; break;
     case "photo": embedPhoto = val=="1"; break;
     case "stripdomain": stripDomain = val=="1"; break;
     case "audit": auditList = val=="1"; break;
     case "fontawesomestyle": fontAwesomeIconStyle = val; break;
     case "default": strDefault = val; break;
     case "multichoiceseparator": multichoiceSeparator = val; break;
     case "mailtemplate": mailTemplate = val; break;
     case "picturetooltip": pictureTooltip = val; break;
     case "toc": tocOption = val == "1"; break;
     case "trace": trace = val=="1"; break;
    }
    // Logged for every option even without trace, with angle brackets escaped; it is only shown
    // when trace is on.
    dmp += "<li>Option " + opt + "=" + val.Replace("<","&lt;").Replace(">","&gt;");
   }
   SPVersion = SPFarm.Local.BuildVersion.Major;
   if (trace) dmp += "<li>SP Version=" + SPVersion + "<li>WP Version=" + version + "<li>Postback=" + Page.IsPostBack;

   
   // strMyTemplate keeps the property value for the edit dialog, while strTemplate may be replaced
   // by the query, the cache or a file.
   string strMyTemplate = _Template;
   // A template passed in the AEDVTemplate query parameter is HTML-encoded before use, and it
   // takes precedence over the property.
   string strTemplate = HttpUtility.HtmlEncode(HttpContext.Current.Request.QueryString["AEDVTemplate"]);
   if (string.IsNullOrEmpty(strTemplate)) strTemplate=strMyTemplate;
   if (string.IsNullOrEmpty(strTemplate)) {
    writer.Write("Please define the Field Template!"); return;
   }
   // A key query parameter marks a dialog call, and the template is then taken from the HTTP cache
   // entry "AEDVArgs_" plus the key when that entry exists.
   string aspxKey = HttpContext.Current.Request.QueryString["key"];
   if (!string.IsNullOrEmpty(aspxKey)) {
    isAspxDialog = true;
    aspxKey = "AEDVArgs_" + aspxKey;
    if (HttpContext.Current.Cache[aspxKey]!=null) {
     strTemplate = (string)HttpContext.Current.Cache[aspxKey];
     if (trace) dmp += "<br>Passed arguments=" + strTemplate;
    }
   }
   else if (strTemplate.EndsWith(".txt")) {
    string defPath = System.Configuration.ConfigurationSettings.AppSettings["AEDV_TemplatePath"];
    if (!string.IsNullOrEmpty(defPath)) strTemplate = defPath + strTemplate;
    // A name containing '/' is read from SharePoint: an absolute http URL from its own site
    // collection, anything else from the current web. If the file is missing or empty, the path
    // text itself remains the template.
    if (strTemplate.Contains("/")) {
     //file from SharePoint Site
     if (strTemplate.StartsWith("http")) {
      //get file from other site
      try {
       using (SPSite otherSite = new SPSite(strTemplate)) {
        using (SPWeb otherWeb = otherSite.OpenWeb()) {
         SPFile spTemplateFile = otherWeb.GetFile(strTemplate);
         if (spTemplateFile.Exists) {
          Byte[] byteFile = spTemplateFile.OpenBinary();
          if (byteFile.Length>0) {
           // File bytes are decoded as UTF-8.
           strTemplate = System.Text.Encoding.UTF8.GetString(byteFile, 0, byteFile.Length);
           if (trace) dmp+= "<br>TEMPLATE=" + strTemplate;
          }
         }
        }
       }
      }
      catch (Exception ex) {
       lit += "<br>" + strTemplate + " File Error:<br>" + ex.Message;
      }
     }
     else {
      //file from current site
      try {
       SPFile spTemplateFile = SPContext.Current.Web.GetFile(strTemplate);
       if (spTemplateFile.Exists) {
        Byte[] byteFile = spTemplateFile.OpenBinary();
        if (byteFile.Length>0) {
         strTemplate = System.Text.Encoding.UTF8.GetString(byteFile, 0, byteFile.Length);
         if (trace) dmp+= "<br>TEMPLATE=" + strTemplate;
        }
       }
      }
      catch (Exception ex) {
       lit += "<br>" + strTemplate + " File Error:<br>" + ex.Message;
      }
     }

    }
    else {
     // Other names are read from the server's _layouts folder, with "\14" swapped for the farm's
     // version. "MyFeature|detail.txt" resolves to the Features folder next to it plus
     // "MyFeature\detail.txt"; a plain name resolves inside the DradaBex subfolder.
     string myPath = HttpContext.Current.Server.MapPath("~\\_layouts");
     if (SPVersion == 15) myPath = myPath.Replace("\\14", "\\15");
     else if (SPVersion == 16) myPath = myPath.Replace("\\14", "\\16");
     string strTemplatePath = "";
     string templateFolder = myPath + "\\DradaBex\\";
     int pos = strTemplate.IndexOf("|");
     if (pos>0) {
      int lastSlash = myPath.LastIndexOf("\\");
      templateFolder = myPath.Substring(0,lastSlash) + "\\Features\\";
      strTemplatePath = templateFolder + strTemplate.Substring(0,pos) + "\\" + strTemplate.Substring(pos+1);
     }
     else strTemplatePath = templateFolder + strTemplate;
     if (trace) dmp += "<li>TemplatePath=" + strTemplatePath;

     //only files inside the templates' folder
     if (File.Exists(strTemplatePath) && Path.GetFullPath(strTemplatePath).StartsWith(Path.GetFullPath(templateFolder))) {
      strTemplate = "";
      try {
       StreamReader template = new StreamReader(strTemplatePath);
       strTemplate = template.ReadToEnd();
       template.Close();
       // A "[trace]" marker inside a template file turns tracing on for this render.
       if (strTemplate.Contains("[trace]")) trace = true;
      }
      catch(Exception ex) {
       lit += "<br>" + strTemplatePath + " Error:" + ex.Message;
      }
     }
     else {
      // A missing file leaves an empty template, and the path is reported in lit.
      lit += "<br>Template File not found: " + strTemplatePath;
      strTemplate = "";
     }
    }

   }
   // Decided from the final template text, so a [print] tag inside a template file also counts.
   bool printButton = strTemplate.Contains("[print]");
   // With the dropdown enabled and no other ID source, the stored ItemID is shown.
   if (hasFilterCombo && string.IsNullOrEmpty(listItemID)) {
    listItemID=_ItemID.ToString();
    dmp+="<li>Combo ID=" + listItemID;
   }
   if (trace) dmp+="<li>Item ID=" + HttpUtility.HtmlEncode(listItemID);
   // "{pid}" with ?pid=7 in the URL gives the ID "7"; a missing parameter leaves the ID null, and
   // the default option is used instead.
   if (!string.IsNullOrEmpty(listItemID) && listItemID.StartsWith("{")) {
    listItemID = listItemID.Substring(1).Replace("}","");
    listItemID = HttpContext.Current.Request.QueryString[listItemID];
    if (trace) dmp+="<li>Item ID via URL=" + HttpUtility.HtmlEncode(listItemID);
   }
   if (string.IsNullOrEmpty(listItemID)) listItemID=strDefault;

   // The literal template "StaffDirectory" skips the license check.
   if (strTemplate != "StaffDirectory") {
    string error = "";
    int isLicValid = 0;
    //License Check
    string myKey = _LicenseKey;
    if (string.IsNullOrEmpty(myKey)) myKey = System.Configuration.ConfigurationSettings.AppSettings["AEDV"];
    if (string.IsNullOrEmpty(myKey)) myKey = System.Configuration.ConfigurationSettings.AppSettings["AEWB"];
    // The last source is the whole text of Features\DradaBex\License.txt next to the _layouts
    // folder. A read failure is only traced and leaves the key empty.
    if (string.IsNullOrEmpty(myKey)) {
     //read key from license file
     try {
      string strFeaturesPath = HttpContext.Current.Server.MapPath("~\\_layouts");
      if (SPVersion == 15) strFeaturesPath = strFeaturesPath.Replace("\\14", "\\15");
      else if (SPVersion == 16) strFeaturesPath = strFeaturesPath.Replace("\\14", "\\16");
      if (trace) dmp += "<br>Feature Folder=" + strFeaturesPath;
      int pos = strFeaturesPath.LastIndexOf("\\");
      string myFile = strFeaturesPath.Substring(0,pos) + "\\Features\\DradaBex\\License.txt";
      if (trace) dmp += "<br>LicFile=" + myFile;
      //get license
      StreamReader licenseFile = new StreamReader(myFile);
      myKey = licenseFile.ReadToEnd();
      if (trace) dmp += "<br>LicKey=[" + (string.IsNullOrEmpty(myKey) ? "" : "***") + "]";
      licenseFile.Close();
     }
     catch(Exception ex) {
      if (trace) dmp += "<br>License File Read Error:" + ex.Message;
     }
    }
    // Without a key a 30-day trial runs from InstallDate; installed 12 days ago gives "18 days
    // left".
    if (string.IsNullOrEmpty(myKey)) {
     //Trial License
     System.TimeSpan intDiff = System.DateTime.Now - _InstallDate;
     if (intDiff.Days>30) error = "30 day Evaluation period has expired!";
     else {
      isLicValid=4;
      licenseInfo="30 day Evaluation period: " + (30-intDiff.Days) + " days left";
     }
    }
    else {
     try {
      licenseInfo="";
      error="Invalid License Key";
      // The key is dash-separated and needs at least six parts. Because && binds tighter than ||,
      // the prefix test reads (AEDV with version 2 or 3) or AEWB.
      string[] parts = myKey.Split('-');
      if (parts[0]=="AEDV" && (parts[1]=="2"||parts[1]=="3") || parts[0]=="AEWB") {
       int a = int.Parse(parts[2]);
       int b = int.Parse(parts[3]);
       int c = int.Parse(parts[4]);
       // Letters three and four of the prefix, offset by 64: for "AEDV", 'D' gives 4 and 'V' gives
       // 22, so d is 4022.
       int d = (parts[0][2]-64)*1000+(parts[0][3]-64);
       // The sixth part must equal (a+b+c+d) mod 999 for AEDV keys, or (a+b) mod 99 for AEWB keys.
       int check = ((a+b+c+d)%999);
       if (parts[0]=="AEWB") check=((a+b)%99);
       if (check==int.Parse(parts[5])) {
        DateTime km = new DateTime(1951,10,17);
        TimeSpan kd = System.DateTime.Now - km;
        int ci = kd.Days;
        // b is the last valid day number counted from the fixed reference date. A c of 11 marks an
        // evaluation key, but its countdown text goes into error, which is written only when the
        // key is rejected.
        if (ci<=b) {
         error=""; //reset error message
         isLicValid=4;
         if (c==11) {
          error = "Evaluation copy:" + (b-ci) + " days left";
         }
        }
        else error = "Trial License has expired!";
       }
      }
     }
     catch {
      error = "License Key Error";
     }
    }
    // A rejected key writes only the notice and returns, so no template, styles or scripts are
    // rendered.
    if (isLicValid == 0) {
     writer.Write(error + "<br><b><a href='http://www.torvatec.com/apps/page.asp?Q=5805'><font color=#cc0000>Evaluation Version</font></a></b> (&copy; 2021 <a href='http://www.torvatec.com'>TORVATEC ENGINEERING AG</a>)");
     return;
    }
   }

   //Get data from Row provider
   if (myRowProvider!=null){
    if (trace) dmp += "<li>Get Row Provider data..";
    PropertyDescriptorCollection props = myRowProvider.Schema;
    if (props!= null && props.Count > 0 && myDRV != null)
    {
     int a=0;
     string tmpTemplate = strTemplate.Replace("´","");
     foreach (PropertyDescriptor prop in props)
     {
      if (trace) dmp += "<br>Property=" + prop.DisplayName + "=";
      try {
       if (tmpTemplate.Contains("{" + prop.DisplayName + "}")){
        string val = "";
        if (myDRV.Row[a]!=null && !(myDRV.Row[a] is DBNull)) {
         val = myDRV.Row[a].ToString(); //can end with ','
         if (trace) dmp += val;
         if (val.StartsWith("http:") && val.Contains(",")) {
          int pp = val.IndexOf(",");
          if (pp>=0) val = val.Substring(0,pp);
         }
        }
        tmpTemplate=tmpTemplate.Replace("{" + prop.DisplayName + "}",val);
       }
      }
      catch (Exception ex) {
       // Written to the writer at once, so it appears above the buffered template.
       writer.Write("Field error '" + prop.DisplayName + "': " + ex.Message + "<br>");
      }
      a++;
     }
     // If tokens remain and SelectedID is in the URL, every list's views are searched for the View
     // GUID. The remaining {Title} tokens are then filled from the item with that ID, and the
     // loops stop at the first match.
     if (tmpTemplate.IndexOf("{")>=0 && HttpContext.Current.Request.QueryString["SelectedID"]!=null) {
      // load data from Scorecard
      Guid viewID = new Guid(HttpContext.Current.Request.QueryString["View"]);
      int itemId = int.Parse(HttpContext.Current.Request.QueryString["SelectedID"]);
      SPWeb simpleWeb = SPContext.Current.Web;
      bool viewFound = false;

      foreach (SPList spList in simpleWeb.Lists) {
       if (trace) dmp+= "<br>List=" + spList.Title;
       foreach (SPView spView in spList.Views) {
        if (trace) dmp+= "<br> - View=" + spView.ID + " " + spView.Title;
        if (spView.ID == viewID) {
         viewFound = true;
         if (trace) dmp += "<br><font color=red>FOUND</font>";
         SPListItemCollection spItems = spList.Items;
         SPListItem spItem = spItems.GetItemById(itemId);
         foreach (SPField spField in spList.Fields) {
          if (trace) dmp += "<br><b>" + spField.InternalName + "/" + spField.Title + "/" + spField.FieldValueType + "=</b>";
          if (tmpTemplate.Contains("{" + spField.Title + "}")){
           string val = "";
           if (spItem[spField.Title]!=null) val = spItem[spField.Title].ToString();
           if (trace) dmp += val;
           tmpTemplate=tmpTemplate.Replace("{" + spField.Title + "}",val);
          }
         }
         break;
        }
        if (viewFound) break;
       }
       if (viewFound) break;
      }
     }
     // In this path only field tokens are replaced; none of the bracket tags are expanded.
     lit += tmpTemplate;
    }
   }
   else {//SharePoint list

    // List path; it needs either an item ID or a caml option.
    if (!string.IsNullOrEmpty(listItemID) || !string.IsNullOrEmpty(strCamlQuery)) {
     try {
      // Kept so the elevated audit update can reopen the same site collection.
      string fullUrl=SPContext.Current.Site.Url;
      #region open web
      string siteName = _SiteName;
      if (string.IsNullOrEmpty(siteName)) siteName=HttpContext.Current.Request.QueryString["AEDVSite"];
      SPSite simpleSite = null;
      SPWeb simpleWeb = null;
      bool foreignSite = false;
      bool subWebOpened = false;
      // A foreign site collection or a sub-web is opened here and disposed at the end of the try;
      // the context web is never disposed.
      if (!string.IsNullOrEmpty(siteName)) {
       if (siteName.StartsWith("http")) {
        foreignSite=true;
        simpleSite=new SPSite(siteName);
        fullUrl=simpleSite.Url;
        simpleWeb=simpleSite.OpenWeb();
       }
       else {
        try {
         subWebOpened=true;
         simpleWeb=SPContext.Current.Site.OpenWeb(siteName);
        }
        catch (Exception wex) {
         lit+="Site Name Error:" + wex.Message;
         // Skips the rest of the list path when the sub-web cannot be opened.
         goto EndRendering;
        }
       }
      }
      else simpleWeb = SPContext.Current.Web;
      #endregion
      string listName = _ListName;
      if (string.IsNullOrEmpty(listName)) listName=HttpContext.Current.Request.QueryString["AEDVList"];
      if (trace) dmp += "<li>List=" + listName;
      if (!string.IsNullOrEmpty(listName)) {
       #region open data source
       int lidOpen = -1;
       SPList simpleList = null;
       // A 36-character name with a dash is treated as the list's GUID.
       if (listName.Length == 36 && listName.Contains("-")) {
        simpleList = simpleWeb.Lists[new Guid(listName)];
       }
       else {
        simpleList = simpleWeb.Lists[listName];
       }
       bool isExternalList = (simpleList.BaseTemplate == SPListTemplateType.ExternalList);
       SPListItem simpleItem = null;
       // A query is needed when listcolumn, view or caml is set, when the ID is not an integer, or
       // for an external list; otherwise the integer ID is opened directly further down.
       if (!string.IsNullOrEmpty(strListColumn) || !string.IsNullOrEmpty(strViewName) || !string.IsNullOrEmpty(strCamlQuery) || !int.TryParse(listItemID,out lidOpen) || isExternalList) {
        SPListItemCollection simpleItemCollection = null;
        if (isExternalList) {
         //listview item
         if (trace) dmp+= "<li>external list..";
         SPQuery camlQuery = new SPQuery();
         // External list items are matched on BdcIdentity, and the first hit is used.
         camlQuery.Query = "<Where><Eq><FieldRef Name='BdcIdentity' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(listItemID) + "</Value></Eq></Where>";
         simpleItemCollection = simpleList.GetItems(camlQuery);
         simpleItem=simpleItemCollection[0];
        }
        else if (!string.IsNullOrEmpty(strListColumn) || !string.IsNullOrEmpty(strCamlQuery)) {
         if (trace) dmp+="<li>using CAML:";
         string filter = "";
         lidOpen=-1;
         if (!string.IsNullOrEmpty(strListColumn)) {
          if (trace) dmp += strListColumn;
          // listcolumn compares that column as text with the escaped ID.
          filter = "<Where><Eq><FieldRef Name='" + strListColumn + "' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(listItemID) + "</Value></Eq></Where>";
         }
         else {
          // In the caml option, {id} becomes the escaped ID and any {param} becomes that query
          // parameter, with '~' turned into '#' before escaping. An ID of "A&B" is inserted as
          // "A&amp;B".
          filter = strCamlQuery.Replace("{id}",System.Security.SecurityElement.Escape(listItemID));
          if (filter.Contains("{")) {
           foreach (string key in HttpContext.Current.Request.QueryString) {
            string val = HttpContext.Current.Request.QueryString[key].ToString();
            val = val.Replace("~","#");
            filter = filter.Replace("{" + key + "}", System.Security.SecurityElement.Escape(val));
           }
          }
          if (trace) dmp+= filter.Replace("<","&lt;").Replace(">","&gt;");
         }
         SPQuery camlQuery = new SPQuery();
         camlQuery.Query = filter;
         if (!string.IsNullOrEmpty(rowlimit)) {
          // Throws on a non-numeric rowlimit, which the outer catch reports.
          camlQuery.RowLimit=uint.Parse(rowlimit);
         }
         simpleItemCollection = simpleList.GetItems(camlQuery);
        }
        else if (!string.IsNullOrEmpty(strViewName)) {
         if (trace) dmp += "<li>using View:" + strViewName;
         SPView simpleView = simpleList.Views[strViewName];
         simpleItemCollection = simpleList.GetItems(simpleView);
        }
        // Picks the item: "top" (without a connection) takes the first result, an external list
        // uses 1 because its item is already picked, a view with an integer ID uses that ID, and
        // otherwise the first result's ID is taken. No result leaves -1, or 0 from a failed
        // TryParse.
        if (simpleItemCollection!=null) {
         if (trace) dmp+= "<li>Nbr. Items found=" + simpleItemCollection.Count + "|lid=" + lidOpen;
         if (_Item == "top" && string.IsNullOrEmpty(myConnectedField)) lidOpen = simpleItemCollection[0].ID;
         else if (isExternalList) {
          lidOpen=1;
         }
         else if (!string.IsNullOrEmpty(listItemID) && string.IsNullOrEmpty(strListColumn) && string.IsNullOrEmpty(strCamlQuery)) int.TryParse(listItemID,out lidOpen);
         else {
          foreach (SPListItem foundItem in simpleItemCollection) {
           lidOpen = foundItem.ID;
           if (trace) dmp += "<li>ID=" + lidOpen;
           break;//just get the first list item
          }
         }
         // Writes straight to the writer and jumps past all other output, including lit and the
         // styles.
         if (lidOpen<1) {
          writer.Write(notFoundMessage);
          if (trace) {
           writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em;clear:both'>" + dmp + "</ul>");
          }
          goto SkipRendering;
         }
        }
        else {
         writer.Write("List ID not valid:" + HttpUtility.HtmlEncode(listItemID));
         if (trace) {
          writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em;clear:both'>" + dmp + "</ul>");
         }
         goto SkipRendering;
        }

       }

       if (trace) dmp += "<li>Opening ID=" + lidOpen;
       // GetItemById throws for an unknown ID; the outer catch reports it.
       if (!isExternalList) simpleItem = simpleList.GetItemById(lidOpen);
       #endregion
       if (simpleItem!=null) {

        // The ´ line-break markers from edited templates are removed before tokens are matched.
        string tmpTemplate = strTemplate.Replace("´","");
        string fileLinks = "";
        string videoTags = "";
        // Page path without the query; used for the wiki, "local" lookup and [pageurl] links.
        string thisPageUrl = HttpContext.Current.Request.Url.PathAndQuery;
        if (thisPageUrl.Contains("?")) thisPageUrl=thisPageUrl.Remove(thisPageUrl.IndexOf("?"));

        // Web-local current time for the "verbose" date format.
        DateTime myServerTime = SPUtility.GetServerNow(simpleWeb);
        DateTime myLocalTime = simpleWeb.RegionalSettings.TimeZone.UTCToLocalTime(myServerTime);


        string eventLocation="";
        string eventDescription ="";
        string toc ="";
        if (tocOption) lit += "<a name='aetop'></a>";
        string iconPath = "/_layouts/images/DradaBex/";
        if (SPVersion >= 15) iconPath = "/_layouts/15/images/DradaBex/";
        if (trace) dmp += "<li>IconPath=" + iconPath;
        // Every field of the list is checked against the template. The try is per field, so one
        // failing field leaves the others intact.
        foreach (SPField spField in simpleList.Fields) {
        try {
        string displayName = spField.Title;
        string internalName = spField.InternalName;
        if (trace) dmp += "<li><b>" + internalName + "</b>|" + displayName + "|" + spField.Type + "|" + spField.FieldValueType + "=";
         int pNo=0;
        // Token forms are {Display}, {Display/format}, {$Internal} and {$Internal/format}. Each
        // pass replaces all copies of one format variant, and at most six passes run per field.
        while (tmpTemplate.Contains("{" + displayName + "}") || tmpTemplate.Contains("{" + displayName + "/") || tmpTemplate.Contains("{$" + internalName + "}") || tmpTemplate.Contains("{$" + internalName + "/")) {
         string val = "";
         string formatOption = "";
         bool isInternalName=tmpTemplate.Contains("{$" + internalName + "/");
         // The format is the text between the '/' after the token start and the next '}':
         // "{Due/dd.MM.yyyy}" gives "dd.MM.yyyy".
         if (tmpTemplate.Contains("{" + displayName + "/") || isInternalName) {
          if (trace) dmp += "<br>FormatOption=";
          int pos1=-1;
          if (isInternalName) {
           pos1=tmpTemplate.IndexOf("{$" + internalName + "/");
          }
          else {
           pos1=tmpTemplate.IndexOf("{" + displayName + "/");
          }
          pos1 = tmpTemplate.IndexOf("/",pos1+1);
          int pos2 = tmpTemplate.IndexOf("}",pos1);
          if (pos2>=0) {
           formatOption = tmpTemplate.Substring(pos1+1,pos2-pos1-1);
           if (trace) dmp += formatOption;
          }
         }
         // When the internal-name form is used, displayName switches to the internal name for the
         // rest of this field, including the javascript tokens.
         if (tmpTemplate.Contains("{$" + internalName + "}") || tmpTemplate.Contains("{$" + internalName + "/")) {
          displayName = internalName;
         }
         val = "";
         if (simpleItem[displayName]!=null) {
          val = simpleItem[displayName].ToString();
          // Calculated values look like "float;#3.5", and everything through the first '#' is
          // dropped, giving "3.5".
          if (spField.Type == SPFieldType.Calculated) {
           val = val.Remove(0,val.IndexOf("#")+1);
          }
          else if (spField.Type == SPFieldType.URL) {
           string urlText = val;
           string urlref = val;
           int comma = val.IndexOf(",");
           if (comma>0) {
            urlText = val.Substring(comma+1);
            urlref = val.Substring(0,comma);
           }
           string ext = urlref.Substring(urlref.LastIndexOf('.')).ToLower();
           if (".bmp.gif.jpg.png.jpeg".IndexOf(ext)>=0 || urlref.Contains("DocIdRedir.aspx")) {
            val = urlref;
            //auto detect picture
            if (formatOption.StartsWith("picture")) {
             string pictureWidth = thumbnailWidth;
             string pictureOption = formatOption;
             // "picture,Zoom:200" sets the width to 200 and the tooltip to "Zoom". The tooltip
             // variable then stays changed for later fields.
             int p1=pictureOption.IndexOf(":");
             if (p1>0) {
              pictureWidth = pictureOption.Substring(p1+1); pictureOption = pictureOption.Substring(0,p1);
             }
             p1 = pictureOption.IndexOf(",");
             if (p1>0) { pictureTooltip = pictureOption.Substring(p1+1);}
             string pictureLink = "title='" + pictureTooltip + "' onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + urlref + "', title:'" + displayName + "'})}tdql1();\" href='#'";
             val = "<img " + pictureLink + " class=AEDVpicture src='" + urlref + "' class=AEDVpicture style='max-width:" + pictureWidth + "px;padding:2px;margin-bottom:6px;cursor:pointer'>";
            }
           }
           else if (formatOption=="raw") {
            val = urlref;
           }
           else {
            val = "<a class=AEDVlink href='" + urlref + "'>" + urlText + "</a>";
           }
          }
          else if (spField.Type == SPFieldType.MultiChoice) {
           // ";#A;#B;#" becomes ",A,B,", then "A,B", then "A, B" with the default separator.
           if (val.Contains(";#")) {
            val=val.Replace(";#",",");
            val=val.Trim(',');
            val=val.Replace(",",multichoiceSeparator);
           }
          }
          else if (spField.Type == SPFieldType.Lookup && displayName != "URL Path") {
           if (trace) dmp += val;
           //need to extract the Id from lookup field
           if (spField.FieldValueType.ToString()=="Microsoft.SharePoint.SPFieldLookupValue") {
            int pos=val.IndexOf(";#");
            string fldid=val.Substring(0,pos);
            val=val.Substring(pos+2);
            // "joinfield=List,Column" reads Column from the item with that ID in List. A
            // multi-value result like ";#A;#B;#" becomes "A<br>B".
            if (formatOption.StartsWith("joinfield=")) {
             //get join field from remote list
             string joinExp = formatOption.Substring(10);
             string[] joinParts = joinExp.Split(',');                 
             if (trace) dmp += "<br>JoinField=" + fldid;
             int fldnbr = int.Parse(fldid);
             if (trace) dmp += "|" + fldnbr;
             SPList jList = simpleWeb.Lists[joinParts[0]];
             if (trace) dmp += "|" + jList + "|" + joinParts[1];
             SPListItem joinItem = jList.GetItemById(fldnbr);
             if (joinItem[joinParts[1]]!=null) {
              val = joinItem[joinParts[1]].ToString();
              if (trace) dmp += "=" + val;
              pos = val.IndexOf(";#");
              if (pos>0) val = val.Substring(pos+2);
              if (val.StartsWith (";#")) {
               val = val.Replace(";#","¬");
               val = val.Trim('¬');
               val = val.Replace("¬","<br>");
              }
             }
             else {
              val = "";
             }
             // The join columns "Ort" and "Beschreibung" also feed the iCal location and
             // description.
             if (joinParts[1]=="Ort") eventLocation = val;
             else if (joinParts[1]=="Beschreibung") eventDescription = val.Replace(Environment.NewLine,"").Replace("\n","");
            }
            else {
             //format Option
             DateTime auxdate;
             // For a plain lookup, a format option is applied only when the text parses as a date.
             if (string.IsNullOrEmpty(formatOption) || !DateTime.TryParse(val, out auxdate)) {}
             else {
              val = string.Format("{0:" + formatOption + "}",auxdate);
             }
            }
           }
           else {
            //multilookup column
            SPFieldLookupValueCollection valMc = simpleItem[displayName] as SPFieldLookupValueCollection;
            if (valMc!=null) {
             SPFieldLookup listFld = (SPFieldLookup)simpleList.Fields.GetField(displayName);
             if (trace) dmp += "<br>Lookup List=" + listFld.LookupList;
             if (trace) dmp += "<br>Lookup Web=" + listFld.LookupWebId;
             // Assigning the context site here also lets the site-relative link rewrite further
             // down run when a sub-web name was given; that site is not disposed.
             if (simpleSite == null) {
              simpleSite = SPContext.Current.Site;
             }
             SPWeb lookupWeb = simpleSite.OpenWeb(listFld.LookupWebId);
             if (trace) dmp += "|" + lookupWeb.Url;
             var listId = new Guid(listFld.LookupList);
             SPList lookupList = lookupWeb.Lists[listId];
             string addressLink = lookupWeb.Url + "/" + lookupList.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url;
             if (trace) dmp += "<br>Lookup Form=" + addressLink;
             lookupWeb.Dispose();
             val = "";
             string sep = multichoiceSeparator;
             if (formatOption=="file_br") sep="<br/>";
             foreach (SPFieldLookupValue lkpval in valMc) {
              string x = lkpval.LookupValue;
              int id = lkpval.LookupId;
              string add2Link = "";
              if (formatOption=="local") {
               add2Link = "href='" + thisPageUrl + "?AEDVId=" + id + "'>";
              }
              else if (formatOption=="file" || formatOption=="file_br") {
               string fileRef = lookupList.GetItemById(id)["FileRef"].ToString();
               if (trace) dmp+= "<br>" + fileRef;
               add2Link = "href='" + fileRef + "' target=_blank>";
              }
              else {
               add2Link = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + addressLink + "?ID=" + id + "', title:'Details'})}tdql1();\" href=\"#\">";
              }
              if (!string.IsNullOrEmpty(val)) {
               val=val + sep;
              }
              val = val + "<a " + add2Link + x + "</a>";
             }
            }
           }
          }
          else if (spField.Type == SPFieldType.Currency) {
           // Without a format option, currency is formatted as C2 in the current culture.
           if (!string.IsNullOrEmpty(formatOption)) {
            val = string.Format("{0:" + formatOption + "}",simpleItem[displayName]);
           }
           else {
            val = string.Format("{0:C2}",simpleItem[displayName]);
           }
          }
          else if (spField.Type == SPFieldType.DateTime) {
           string dtFormat="g";
           if (!string.IsNullOrEmpty(formatOption)) dtFormat=formatOption;
           // "verbose" shows the time relative to now as text, and a short date when SharePoint
           // answers "No Date".
           if (dtFormat == "verbose") {
            DateTime d = (DateTime)simpleItem[displayName];
            val=SPUtility.TimeDeltaAsString(d,myLocalTime);
            if (val=="No Date") val=d.ToShortDateString();
           }
           else {
            val = string.Format("{0:" + dtFormat + "}",simpleItem[displayName]);
           }
          }
          else if (spField.Type == SPFieldType.User) {
           // The user value string is parsed into its users. A format starting with the literal
           // text \n separates them with <br>, and one starting with \p wraps each user in its own
           // paragraph.
           SPFieldUserValueCollection users = new SPFieldUserValueCollection(simpleWeb, val);
           int nbr=0;
           val="";
           string sep = ", ";
           if (formatOption.StartsWith("\\n")) sep="<br>";
           else if (formatOption.StartsWith("\\p")) sep="<p class=AEDVusers>";
           foreach (SPFieldUserValue uval in users) {
            if (trace) dmp += "<br>- user=" + uval.LookupValue;
            // On version 15 and above with the photo option, the login name after '|' is passed to
            // userphoto.aspx. Otherwise the site user list's Picture column is read with elevated
            // rights, falling back to person.gif.
            if (formatOption=="photo") {
             try {
              if (SPVersion>=15 && embedPhoto) {
               string loginName = uval.User.LoginName;
               int pos = loginName.IndexOf("|");
               if (pos>0) loginName=loginName.Substring(pos+1);
               val += "<img class=AEDVpicture src='/_layouts/15/userphoto.aspx?accountname=" + loginName + "&size=M' width=48 />";
              }
              else {
               SPSecurity.CodeToRunElevated readPhoto = delegate {
                SPList list = SPContext.Current.Site.RootWeb.SiteUserInfoList;
                SPListItem UserListItem = list.Items.GetItemById(uval.User.ID);
                string photo;
                if (UserListItem["Picture"]!=null) {
                 photo = (string)UserListItem["Picture"];
                 int pathEnd = photo.IndexOf(",");
                 if (pathEnd>0) photo=photo.Substring(0,pathEnd);
                }
                else {
                 if (SPVersion >= 15) {
                  photo = "/_layouts/15/images/person.gif";
                 }
                 else {
                  photo = "/_layouts/images/person.gif";
                 }
                }
                val += "<img class=AEDVpicture src='" + photo + "' width=48 />";
               };
               SPSecurity.RunWithElevatedPrivileges(readPhoto);
              }
             }
             catch {
              lit += "<br>User Picture Column not found!";
             }
            }
            else {
             if (formatOption.StartsWith("\\p")) {
              val += sep;
             }
             else {
              if (nbr>0) val += sep;
             }
             val += "<span class=AEDVuser>" + uval.LookupValue + "</span>";
             // "email" adds the address below the name; "e-mail" does not contain "email", so it
             // takes the second branch, which adds a mail icon link.
             if (formatOption.Contains("email")) {
              val += "<br><span class=AEDVemail>" + uval.User.Email + "</span>";
             }
             else if (formatOption.Contains("e-mail")) {
              val += "&nbsp;<a class=AEDVemail href='mailto:" + uval.User.Email + "'><img src='" + iconPath + "MailIcon.gif' border=0 style='vertical-align:text-bottom' title='send mail..'></a>";
             }
             if (sep.StartsWith("<p")) val += "</p>";
             nbr++;
            }
           }
          }
          else if (spField.Type == SPFieldType.Attachments) {
           try {
            if (trace) dmp += ((bool)simpleItem[displayName]).ToString();
            // The Attachments field holds a bool; only when it is true is the attachment
            // collection read.
            if (((bool)simpleItem[displayName]) == true) {
             val="";
             string attachmentUrl="";
             foreach (string fileName in simpleItem.Attachments) {
              attachmentUrl=simpleItem.Attachments.UrlPrefix + fileName;
              if (trace) dmp += "<br>Attachment=" + attachmentUrl;
              int loc = fileName.LastIndexOf('.');
              string ext = fileName.Substring(loc).ToLower();
              if (".bmp.gif.jpg.png.jpeg".IndexOf(ext)>=0) {
               // "thumbnailvertical" must be tested before "thumbnail", which is also its prefix.
               // "thumbnail:80" sets an 80-pixel height, and "/popup" after the first character
               // opens the image in a dialog.
               if (formatOption.StartsWith("thumbnailvertical")) {
                string pictureSize = thumbnailWidth;
                int p1=formatOption.IndexOf(":");
                if (p1>0) {
                 pictureSize = formatOption.Substring(p1+1);
                }
                val = val + "<a href='" + attachmentUrl + "' title='open picture..'><img class=AEDVpicture src='" + attachmentUrl + "' class=AEDVpicture width=" + pictureSize + " style='border:1px solid #e0e0e0;padding:2px;margin-bottom:6px'></a>";
               }
               else if (formatOption.StartsWith("thumbnail")) {
                string pictureSize = thumbnailWidth;
                int p1=formatOption.IndexOf(":");
                if (p1>0) {
                 pictureSize = formatOption.Substring(p1+1);
                }
                if (formatOption.IndexOf("/popup")>0) {
                 //click on small image opens big image in popup...
                 string popupLink = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + attachmentUrl + "', title:'Image'})}tdql1();\" href='#'";
                 val = val + "<a " + popupLink + "' title='open picture..'><img class=AEDVpicture src='" + attachmentUrl + "' class=AEDVpicture height=" + pictureSize + " style='border:1px solid silver'></a>&nbsp;";
                }
                else {
                 val = val + "<a href='" + attachmentUrl + "' title='open picture..'><img class=AEDVpicture src='" + attachmentUrl + "' class=AEDVpicture height=" + pictureSize + " style='border:1px solid silver'></a>&nbsp;";
                }
               }
               else if (formatOption == "popup") {
                string popupLink = "title='open picture..' onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + attachmentUrl + "', title:'Image'})}tdql1();\" href='#'";
                val = "<img " + popupLink + " class=AEDVpicture src='" + attachmentUrl + "' class=AEDVpicture style='padding:2px;margin-bottom:6px;cursor:pointer'>";
               }
               else if (formatOption == "picture") {
                val = val + "<img class=AEDVpicture src='" + attachmentUrl + "' style='padding:2px;margin-bottom:6px'>";
               }
               else if (formatOption == "icon") {
                IconSize iSize = IconSize.Size32;
                if (fileIconSize) {iSize = IconSize.Size16;}
                string image = "/_layouts/images/" + SPUtility.MapToIcon(SPContext.Current.Web,attachmentUrl,string.Empty,iSize);
                string popupLink = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + attachmentUrl + "', title:'Image'})}tdql1();\" href='#'";
                val = val + "<a " + popupLink + " title='view image..'><img src='" + image + "' border=0 /> " + fileName + "</a>&nbsp;";
                fileLinks = fileLinks + "<br><a href='" + attachmentUrl + "' target=_blank title='view attachment..'><img src='" + image + "' border=0 /> " + fileName + "</a>";
               }
               else {
                // Without an image format, the first image's URL is the value and the loop stops.
                val = attachmentUrl;
                break;
               }
              }
              else {
               // .mp4 files go to [videos]; other files go to [files] as icon links, with ?web=1
               // added to document and PDF links when the officewebapps option is on.
               if (ext == ".mp4") {
                videoTags = videoTags + "<video width='100%' controls><source src='" + attachmentUrl + "'>HTML5 video</video>";
               }
               else {
                IconSize iSize = IconSize.Size32;
                if (fileIconSize) {iSize = IconSize.Size16;}
                string image = "/_layouts/images/" + SPUtility.MapToIcon(SPContext.Current.Web,attachmentUrl,string.Empty,iSize);
                if (officeWebApps) {
                 //enable Office WebApps by setting ...?web=1
                 if (attachmentUrl.EndsWith(".docx") || attachmentUrl.EndsWith(".xlsx") || attachmentUrl.EndsWith(".pptx") || attachmentUrl.EndsWith(".doc") || attachmentUrl.EndsWith(".xls") || attachmentUrl.EndsWith(".ppt") || attachmentUrl.EndsWith(".pdf") ) {
                  attachmentUrl = attachmentUrl + "?web=1";
                 }
                }
                fileLinks = fileLinks + "<br><a href='" + attachmentUrl + "' target=_blank title='view attachment..'><img src='" + image + "' border=0 /> " + fileName + "</a>";
               }
              }
             }
            }
            else {
             val = "";
             // No attachments gives an empty value, or the Avatar.gif path with "noimage".
             if (formatOption.Contains("noimage")) {
              val = iconPath + "Avatar.gif";
             }
            }
           }
           catch (Exception ex) {
            lit += "<br>Attachment column Error: " + ex.Message;
           }
          }
          else if (spField.Type == SPFieldType.Boolean || val=="True" || val=="False") {
           if (!string.IsNullOrEmpty(formatOption)) {
            //override true/false values
            string[] bool1 = formatOption.Split(';');
            if (bool1.Length>1) {
             if (val=="True") {
              val = bool1[0];
             }
             else if (val=="False") {
              val = bool1[1];
             }
             else val="";
            }
            else {
             if (val=="True") {
              val = "<img src=/_layouts/images/check.gif>" + "&nbsp;" + formatOption;
             }
             else if (val=="False") {
              val = "";
             }
            }
           }
           else if (val=="True") {
             val = "Yes";
           }
           else if (val=="False") {
             val = "No";
           }
          }
          else if (spField.TypeAsString.StartsWith("TaxonomyField")) {
           //extract taxonomy item name from Guid
           string[] taxLabels = val.Split(';');
           string lab = "";
           for (int k=0;k<taxLabels.Length;k++) {
            int pipe = taxLabels[k].IndexOf("|");
            if (taxLabels[k].Length - pipe == 37) {
             if (!string.IsNullOrEmpty(lab)) lab += "; ";
             lab += taxLabels[k].Substring(0,pipe);
            }
           }
           if (!string.IsNullOrEmpty(lab)) {
            val = lab;
           }
          }
          else if (val.StartsWith("<img ")) {
           //enforce thumbnail size on image preview
           if (!string.IsNullOrEmpty(thumbnailWidth)) {
            string pictureWidth = thumbnailWidth;
            if (formatOption.StartsWith("picture")) {
             int p1=formatOption.IndexOf(":");
             if (p1>0) {
              pictureWidth = formatOption.Substring(p1+1);
             }
            }
            val = val.Replace("style=\"","style=\"max-width:" + pictureWidth + "px;");
           }
          }
          else {
           // Other text gets its line breaks turned into <br> unless linebreaks=0 is set.
           val = val.Replace("</li>\r\n","</li>"); //avoid p for lists
           if (breaks) {
            val = val.Replace("\r\n","<br>");
            val = val.Replace("\r","<br>");
            val = val.Replace("\n","<br>");
           }
          }

          //apply option
          if (formatOption.StartsWith("mask=")) {
           // "mask=<b>[v]</b>" wraps the already formatted value.
           val = formatOption.Substring(5).Replace("[v]",val);
          }

          if (spField.Type == SPFieldType.Note) {
           // Rich text: "<div class=\"ExternalClassX\"><p>Hi</p><p>x</p></div>" loses the wrapper
           // div and the first paragraph tags, giving "Hi<p>x</p>".
           if (val.StartsWith("<div class=\"ExternalClass")) {
            int pos = val.IndexOf(">");
            if (pos>0) {
             val = val.Substring(pos+1);
             pos = val.LastIndexOf("</div>");
             if (pos>0) val = val.Substring(0,pos);
            }
            if (val.StartsWith("<p>")) {
             pos = val.IndexOf("</p>");
             if (pos>0) {
              val=val.Substring(0,pos) + val.Substring(pos+4);
              val=val.Substring(3);
             }
            }
           }
           //Software Control
           val=val.Replace("softwarecenter&#58;","softwarecenter:");
           int pp0 = 0;
           while (val.Contains("[softwarecenter")) {
            int pp1 = val.IndexOf("[softwarecenter:");
            int pp2 = val.IndexOf(":",pp1+2);
            int pp3 = val.IndexOf("|",pp2+1);
            int pp4 = val.IndexOf("]",pp2+1);
            string cmdline = val.Substring(pp2+1,pp3-pp2-1);
            string label = val.Substring(pp3+1,pp4-pp3-1);
            if (trace) dmp += "<li>SWC=" + cmdline + "|" + label;
            val = val.Replace("[softwarecenter:" + cmdline + "|" + label + "]", "<a href='softwarecenter:" + cmdline + "'>" + label + "</a>");
            pp0++;
            if (pp0>8) break;
           }
           // Each <h2> heading becomes an anchor AEDVanchorN with a ^top link and adds an entry
           // for [toc]. The temporary [h2] keeps the loop from finding the same heading again, and
           // at most 39 headings are handled.
           if (tocOption) {
            //build Index - experimental
            int iNo=1;
            int h2p=-1;
            do {
             h2p=val.IndexOf("<h2>");
             if (h2p>=0) {
              int h2End=val.IndexOf("</h2>",h2p+4);
              string heading=val.Substring(h2p+4,h2End-h2p-4);
              heading=heading.Replace("<br>","");
              if (trace) dmp+="<br>toc=" + heading;
              val = val.Substring(0,h2p) + "[h2]<a id=AEDVanchor" + iNo + " class=AEanchor>" + heading + "</a> <a class=AEtop href='#aetop'>^top</a>" + val.Substring(h2End);
              toc+="<li class=AEtocitem><a class=AEtoclink href='#AEDVanchor" + iNo + "'>" + heading + "</a></li>";
              iNo++;
             }
            } while (h2p>=0 && iNo<40);
            val = val.Replace("[h2]","<h2>");
           }
          }

          // Short text with '@' and '.' and no spaces is treated as an address and becomes a
          // mailto link showing an icon, or the address itself with "plain".
          if (val.Contains("@") && val.Contains(".") && !val.Contains(" ") && val.Length<50) {
           string mailLink = "<img src='" + iconPath + "MailIcon.gif' border=0 style='vertical-align:text-bottom' title='send mail..'>";
           if (formatOption=="plain") mailLink = val;
           val = "<a href='mailto:" + val + "'>" + mailLink + "</a>";
          }

          // "[[Name]]" is looked up where the wiki column equals Name, and the first match becomes
          // a link to this page with its AEDVId. The first name with no match ends the loop,
          // leaving it and any later names in place.
          if (!string.IsNullOrEmpty (strWikiColumn) && val.Contains("[[")) {
           int pos1 = -1;
           do {
            pos1 = val.IndexOf("[[");
            if (pos1>=0) {
             int pos2 = val.IndexOf("]]",pos1+2);
             if (trace) dmp += "<br>Wiki Link=" + pos1 + "|" + pos2;
             if (pos2>pos1) {
              string wiki = val.Substring(pos1+2,pos2-pos1-2);
              if (trace) dmp += "|" + wiki;
              SPQuery camlQuery = new SPQuery();
              string camlFilter = "<Where><Eq><FieldRef Name='" + strWikiColumn + "' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(wiki) + "</Value></Eq></Where>";
              if (trace) dmp += "|CAML=" + camlFilter.Replace("<","[").Replace(">","]");
              camlQuery.Query = camlFilter;
              int newId = 0;
              SPListItemCollection wikiItems = simpleList.GetItems(camlQuery);
              foreach (SPListItem item in wikiItems) {
               newId = item.ID;
               if (trace) dmp += "|ID=" + newId;
               string linkParams = "";
               string linkTitle = "";
               if (!string.IsNullOrEmpty(strWikiLink)) {
                linkParams = strWikiLink;
                //replace tokens
                if (linkParams.Contains("{")) {
                 foreach (SPField linkField in simpleList.Fields) {
                  if (!linkField.Hidden) {
                   string spName = linkField.InternalName;
                   if (trace) dmp += "<br>- Field=" + spName;
                   if (item[spName]!=null) {
                    linkParams=linkParams.Replace("{" + spName + "}", item[spName].ToString());
                    if (spName == strWikiToolTip) {
                     linkTitle = item[spName].ToString();
                    }
                   }
                   else {
                    linkParams=linkParams.Replace("{" + spName + "}", "");
                   }
                  }
                 }
                }
               }
               val = val.Replace("[[" + wiki + "]]", "<a title='" + linkTitle + "..' class=AEwikilink href='" + thisPageUrl + "?AEDVId=" + newId + linkParams + "'>" + wiki + "</a>");
               break; //for each
              }
              if (newId == 0) pos1=-1; //avoid endless loop for non-existent pages
             }
             else pos1=-1;
            }
           } while (pos1>=0);
          }
          if (trace) dmp += "<font color=lime >" + val + "</font>";
         }
         // Replaces exactly the variant whose format was parsed, preferring the internal-name
         // form.
         if (!string.IsNullOrEmpty(formatOption)) {
          if (tmpTemplate.Contains("{$" + internalName + "/" + formatOption + "}")) {
           tmpTemplate=tmpTemplate.Replace("{$" + internalName + "/" + formatOption + "}", val);
          }
          else {
           tmpTemplate=tmpTemplate.Replace("{" + displayName + "/" + formatOption + "}", val);
          }
         }
         else if (tmpTemplate.Contains("{$" + internalName + "}")) {
          tmpTemplate=tmpTemplate.Replace("{$" + internalName + "}", val);
         }
         else {
          tmpTemplate=tmpTemplate.Replace("{" + displayName + "}", val);
         }
         // "[Phone:Tel. ]" shows "Tel. " only when the field has a value and is removed otherwise;
         // one such tag is handled per pass.
         if (tmpTemplate.Contains("[" + displayName + ":")) {
          int sI = tmpTemplate.IndexOf("[" + displayName + ":");
          int eI = tmpTemplate.IndexOf(":",sI+2);
          int pI = tmpTemplate.IndexOf("]",eI+1);
          string tText = tmpTemplate.Substring(eI+1,pI-eI-1);
          if (!string.IsNullOrEmpty(val)) 
           tmpTemplate=tmpTemplate.Replace("[" + displayName + ":" + tText + "]", tText);
          else
           tmpTemplate=tmpTemplate.Replace("[" + displayName + ":" + tText + "]", "");
         }
         pNo++;
         //sanity
         if (pNo>5) break;
        }
        //-----------------------
        //fields in javascript=
        //-----------------------
        if (!string.IsNullOrEmpty(javaScript) && javaScript.Contains("{")) {
         pNo=0;
         while (javaScript.Contains("{" + displayName + "}")){
          string val="";
          if (simpleItem[displayName]!=null) {
           val = simpleItem[displayName].ToString();
           if (spField.Type == SPFieldType.Calculated) {
            val = val.Remove(0,val.IndexOf("#")+1);
           }
           else if (spField.Type == SPFieldType.Lookup) {
            //need to extract the text from lookup field
            int pos=val.IndexOf(";#");
            val=val.Substring(pos+2);
           }
           if (trace) dmp += val;
          }
          javaScript=javaScript.Replace("{" + displayName + "}",val);
          pNo++;
          //sanity
          if (pNo>5) break;
         }
        }
        }
        catch (Exception ex) {
         lit += "<br>Template Field error '" + spField.Title + "': " + ex.Message;
         if (trace) dmp += "<li>" + ex.StackTrace;
        }
        }

        if (tocOption) {
         if (!string.IsNullOrEmpty(toc)) tmpTemplate = tmpTemplate.Replace("[toc]","<ul class=AEtoc>" + toc + "</ul>");
         else tmpTemplate = tmpTemplate.Replace("[toc]","");
        }

        //add some quick icons for common fields
        tmpTemplate = tmpTemplate.Replace("[fax]","<img src='" + iconPath + "fax.png' style='vertical-align:bottom' width=16 title='Fax'>&nbsp;&nbsp;");
        tmpTemplate = tmpTemplate.Replace("[phone]","<img src='" + iconPath + "phone.png' style='vertical-align:bottom' width=16 title='Phone'>&nbsp;&nbsp;");
        tmpTemplate = tmpTemplate.Replace("[cellphone]","<img src='" + iconPath + "cellphone.png' style='vertical-align:bottom' width=16 title='Cellphone'>&nbsp;&nbsp;");
        tmpTemplate = tmpTemplate.Replace("[mail]","<img src='" + iconPath + "mail.png' style='vertical-align:bottom' width=16 title='E-Mail'>&nbsp;&nbsp;");
        tmpTemplate = tmpTemplate.Replace("[files]", fileLinks);
        // The [ical] icon posts back with target __ICAL, which the export below handles on that
        // postback.
        tmpTemplate = tmpTemplate.Replace("[ical]","<img src='" + iconPath + "iCal.gif' class=AEDVical style='cursor:pointer' ONCLICK=\"javascript:__doPostBack('__ICAL', '" + simpleItem.ID + "');_spFormOnSubmitCalled = false;javascript:return false;\" title='export..' alt='export..'>");
        tmpTemplate = tmpTemplate.Replace("[pageurl]",thisPageUrl);
        tmpTemplate = tmpTemplate.Replace("[itemid]",simpleItem.ID.ToString());
        tmpTemplate = tmpTemplate.Replace("[videos]",videoTags);
        //------support custom iCal export
        string icalSummaryField = "Title";
        string icalLocationField = "Location";
        // "[ical:Subject,Place]" chooses the summary and location fields instead of Title and
        // Location.
        if (tmpTemplate.Contains("[ical:")) {
         int p1 = tmpTemplate.IndexOf("[ical:");
         int p2 = tmpTemplate.IndexOf("]",p1+6);
         if (p2>p1) {
          string fldNames = tmpTemplate.Substring(p1+6,p2-p1-6);
          if (trace) dmp += "<li>ICAL=" + fldNames;
          string[] flds = fldNames.Split(',');
          for (int l=0;l<flds.Length;l++) {
           if (l==0) icalSummaryField = flds[0];
           if (l==1) icalLocationField = flds[1];
          }
          tmpTemplate = tmpTemplate.Replace("[ical:" + fldNames + "]","<img src='" + iconPath + "iCal.gif' class=AEDVical style='cursor:pointer' ONCLICK=\"javascript:__doPostBack('__ICAL', '" + simpleItem.ID + "');_spFormOnSubmitCalled = false;javascript:return false;\" title='export..' alt='export..'>");
         }
        }
        //check i export calendar event was requested
        if (Page.IsPostBack && !string.IsNullOrEmpty(HttpContext.Current.Request["__EVENTARGUMENT"])) {
         string eventTarget=HttpContext.Current.Request["__EVENTTARGET"];
         if (trace) dmp += "<br>EventTar=" + eventTarget;
         if (eventTarget=="__ICAL") {
          string evid = HttpContext.Current.Request["__EVENTARGUMENT"];
          if (trace) dmp += "<li>EventArg=" + evid;
          System.IO.StringWriter ret = new System.IO.StringWriter();
          ret.WriteLine("BEGIN:VCALENDAR");
          ret.WriteLine("VERSION:2.0");
          ret.WriteLine("METHOD:PUBLISH");
          ret.WriteLine("BEGIN:VEVENT");
          try {
           DateTime cS = DateTime.Parse(simpleItem["EventDate"].ToString());
           DateTime cS1 = SPContext.Current.Web.RegionalSettings.TimeZone.LocalTimeToUTC(cS);
           var iSdate = string.Format("{0:yyyyMMdd}", cS1);
           var iStime = string.Format("{0:HHmmss}", cS1);
           ret.WriteLine("DTSTART:" + iSdate + "T" + iStime + "Z");
           DateTime cE = DateTime.Parse(simpleItem["EndDate"].ToString());
           DateTime cE1 = SPContext.Current.Web.RegionalSettings.TimeZone.LocalTimeToUTC(cE);
           iSdate = string.Format("{0:yyyyMMdd}", cE1);
           iStime = string.Format("{0:HHmmss}", cE1);
           ret.WriteLine("DTEND:" + iSdate + "T" + iStime + "Z");
           if (!string.IsNullOrEmpty(icalSummaryField)) {
            string summary = simpleItem[icalSummaryField].ToString();
            int pos=summary.IndexOf(";#");
            if (pos>0) summary=summary.Substring(pos+2);
            ret.WriteLine("SUMMARY:" + summary);
           }
           else {
            ret.WriteLine("SUMMARY:" + simpleItem.Title);
           }
           string location="";
           // A location read through the "Ort" join field takes precedence over the location
           // field.
           if (!string.IsNullOrEmpty(eventLocation)) location=eventLocation;
           else {
            location=simpleItem[icalLocationField].ToString();
            int pos=location.IndexOf(";#");
            if (pos>0) location=location.Substring(pos+2);
           }
           ret.WriteLine("LOCATION:" + location);
           if (!string.IsNullOrEmpty(eventDescription)) {
            ret.WriteLine("DESCRIPTION:" + eventDescription);
           }
          }
          catch (Exception ex) {
           dmp += "VCAL Error:" + ex.Message;
           // A failed export skips all output.
           goto SkipRendering;
          }
          ret.WriteLine("END:VEVENT");
          ret.WriteLine("END:VCALENDAR");

          Context.Response.ClearContent();
          Context.Response.ClearHeaders();
          Context.Response.Clear();
          Context.Response.Charset = "";
          Context.Response.ContentEncoding = System.Text.Encoding.UTF8;
          Context.Response.ContentType = "text/calendar";
          Context.Response.AddHeader("Content-disposition", "attachment; filename=appointment.ics");
          Context.Response.Write(ret.ToString());
          Context.Response.Flush();
          Context.Response.End();
         }
        }

        // "[fa-star]" becomes an <i class='fa fa-star'> icon; a tag without a closing bracket ends
        // the loop.
        while (tmpTemplate.Contains("[fa-")) {
         //font awesome icons
         int p1 = tmpTemplate.IndexOf("[fa-");
         int p2 = tmpTemplate.IndexOf("]",p1+4);
         if (p2>p1) {
          string faicon = tmpTemplate.Substring(p1+4,p2-p1-4);
          if (trace) dmp += "<li>faicon=" + faicon;
          tmpTemplate=tmpTemplate.Replace("[fa-"+faicon+"]", "<i style='" + fontAwesomeIconStyle + "' class='fa fa-" + faicon + "' aria-hidden='true'></i>");
         }
         else break;
        }

        //replace values from query string
        if (tmpTemplate.Contains("[")) {
         foreach(string key in HttpContext.Current.Request.QueryString)
         {
          string val = HttpContext.Current.Request.QueryString[key].ToString();
          tmpTemplate=tmpTemplate.Replace("[" + key + "]", HttpUtility.HtmlEncode(val));
         }
        }

        //=============tabs=====================
        if (tmpTemplate.Contains("[tabs:")) {
         int p1 = tmpTemplate.IndexOf("[tabs:");
         int p2 = tmpTemplate.IndexOf("]",p1+1);
         string tabnames = tmpTemplate.Substring(p1+6,p2-p1-6);
         string tabStyle="padding:4px;width:100px;border-right:2px solid white;text-align:center";
         string[] txnames = tabnames.Split(';');
         string tabs = "<table><tr>";
         for (int l=0;l<txnames.Length;l++) {
          tabs+="<td class=AEDVTab id=AEDVtab" + (l+1) + " onclick='AEDVTabClick(" + (l+1) + ")' style='cursor:pointer;" + tabStyle + "'>" + txnames[l] + "</td>";
         }
         tabs+="</tr></table>";
         tmpTemplate = tmpTemplate.Replace("[tabs:" + tabnames + "]", tabs);
         lit += "<script type=\"text/javascript\">\n";
         lit += "function AEDVHideTabs() {\n";
         lit += "  for (i=1;i<=" + txnames.Length + ";i++) {\n";
         lit += "   document.getElementById('AEDVtab'+i).style.backgroundColor='" + strTabInactive + "';\n";
         lit += "   document.getElementById('AEDVtab'+i).style.color='" + strTabInactiveText + "';\n";
         lit += "   document.getElementById('AEtab'+i).style.display='none';\n";
         lit += "  }\n";
         lit += "}\n";
         lit += "function AEDVTabClick(n) {\n";
         lit += "  AEDVHideTabs();\n";
         lit += "  document.getElementById('AEDVtab'+n).style.backgroundColor='" + strTabActive + "';\n";
         lit += "  document.getElementById('AEDVtab'+n).style.color='" + strTabText + "';\n";
         lit += "  document.getElementById('AEtab'+n).style.display='block';\n";
         lit += "  //alert(n);\n";
         lit += "}\n";
         lit += "</script>\n";
         javaScriptAfter = "AEDVHideTabs();AEDVTabClick(1);";
        }

        //=============accordion=====================
        int x1=-1;
        // Checked once: without any "]]" nothing is turned into an accordion. "[[More:details]]"
        // becomes a heading div "More" followed by a panel div holding "details".
        int accEnd = tmpTemplate.IndexOf("]]");
        do {
         x1 = tmpTemplate.IndexOf("[[");
         if (x1>=0) {
          int x2 = tmpTemplate.IndexOf(":",x1+2);
          if (x2>0) {
           string accText = tmpTemplate.Substring(x1+2,x2-x1-2);
           if (accEnd>0) {
            tmpTemplate = tmpTemplate.Replace("[[" + accText + ":", "<div class=AEDVaccordion>" + accText + "</div><div class=AEDVpanel>");
           }
           else x1=-1;
          }
          else x1=-1;
         }
        } while (x1>=0);

        // Every remaining "]]" closes a panel.
        tmpTemplate = tmpTemplate.Replace("]]", "</div>");

        //----Edit button
        if (tmpTemplate.Contains("[edit:")) {
         int e1 = tmpTemplate.IndexOf("[edit:");
         int e2 = tmpTemplate.IndexOf("]",e1+4);
         if (e2>0) {
          string editFormUrl=simpleList.ParentWebUrl + "/" + simpleList.Forms[PAGETYPE.PAGE_EDITFORM].Url + "?ID=" + lidOpen; 
          // On the root web ParentWebUrl is "/", which yields "//Lists/..."; dropping one slash
          // gives "/Lists/...".
          if (editFormUrl.StartsWith("//")) editFormUrl = editFormUrl.Substring(1);
          if (trace) dmp += "<li>Edit URL=" + editFormUrl;
          string editStyle = "<a onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + editFormUrl + "', title:'Edit', dialogReturnValueCallback:function(dialogResult){SP.UI.ModalDialog.RefreshPage(dialogResult)}})}tdql1();\" href='#'>";
          string editPar = tmpTemplate.Substring(e1+6,e2-e1-6);
          string editLabel = editPar;
          //hide button if logged user is not author
          bool showEdit = true;
          if (editPar.Contains("|")) {
           int p1=editPar.IndexOf("|");
           string fieldName = editPar.Substring(p1+1);
           editLabel = editPar.Substring(0,p1);
           //get hidden author field
           string authId = "";
           showEdit = false;
           if (simpleItem[fieldName]!=null) {
            authId = simpleItem[fieldName].ToString();
            if (trace) dmp += "<li>Editor=" + authId;
            p1 = authId.IndexOf(";#");
            if (p1>0) {
             int authorid = int.Parse(authId.Substring(0,p1));
             if (trace) dmp+= "<br>AuthorID=" + authorid;
             SPUser user = SPContext.Current.Web.CurrentUser;
             if (user != null) {
              if (trace) dmp+= "<br>CurrentUser=" + user.ID + "|" + user.LoginName + "|" + user.Name;
              showEdit = (user.ID == authorid);
             } 
            }
           }
          }
          if (showEdit) {
           tmpTemplate = tmpTemplate.Replace("[edit:" + editPar + "]", editStyle + editLabel + "</a>");
          }
          else {
           tmpTemplate = tmpTemplate.Replace("[edit:" + editPar + "]", "");
          }
         } 
        }
        
        // "[add:Label|Field]" opens the new-item form with Title prefilled from Field.
        if (tmpTemplate.Contains("[add:")) {
         int e1 = tmpTemplate.IndexOf("[add:");
         int e2 = tmpTemplate.IndexOf("]",e1+3);
         if (e2>0) {
          string newFormUrl=simpleList.ParentWebUrl + "/" + simpleList.Forms[PAGETYPE.PAGE_NEWFORM].Url; 
          if (trace) dmp += "<li>NewItem URL=" + newFormUrl;
          if (newFormUrl.StartsWith("//")) newFormUrl = newFormUrl.Substring(1);
          string editPar = tmpTemplate.Substring(e1+5,e2-e1-5);
          string editLabel = editPar;
          if (editPar.Contains("|")) {
           int p1=editPar.IndexOf("|");
           string fieldName = editPar.Substring(p1+1);
           editLabel = editPar.Substring(0,p1);
           //prepopulate title (for multilists)
           string fieldVal = simpleItem[fieldName].ToString();
           newFormUrl=newFormUrl + "?Title=" + fieldVal;
          }
          string editStyle = "<a onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + newFormUrl + "', title:'Add new item', dialogReturnValueCallback:function(dialogResult){SP.UI.ModalDialog.RefreshPage(dialogResult)}})}tdql1();\" href='#'>";
          tmpTemplate = tmpTemplate.Replace("[add:" + editPar + "]", editStyle + editLabel + "</a>");
         }
        }
        if (printButton) {
         // The whole output is wrapped in the AEDVprint div that printAEDV copies.
         tmpTemplate="<div id='AEDVprint'>" + tmpTemplate.Replace("[print]","<a id='AEDVprintbutton' class='ms-addnew AEDVLinkButton' href='javascript:printAEDV();'><img src='" + iconPath + "print.gif' style='vertical-align:bottom' border=0 title='Print'></a>") + "</div>";
        }

        // "[button:url|label|mode]" renders a clickable div; mode newtab opens a window, dialog a
        // modal, and anything else navigates. Without '|' the label is Click and the click does
        // nothing. An empty URL removes the tag, and at most six tags are handled.
        int bp=0;
        while (tmpTemplate.Contains("[button:")) {
         int q1 = tmpTemplate.IndexOf("[button:");
         int q2 = tmpTemplate.IndexOf("]",q1+6);
         if (q2>0) {
          string txt = tmpTemplate.Substring(q1+8,q2-q1-8);
          string url = txt;
          string label="Click";
          string script="";
          if (txt.Contains("|")) {
           string[] urlParam = txt.Split('|');
           url = urlParam[0];
           script = "window.location.href='" + url + "'";
           string mode = "";

           if (urlParam.Length>1) label = urlParam[1];
           if (urlParam.Length>2) mode=urlParam[2];

           if (mode=="newtab") {
            script = "window.open('" + url + "')";
           }
           else if (mode=="dialog") {
            script = "javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + url + "', title:'" + label + "'})}tdql1();";
           }
          }
          if (string.IsNullOrEmpty(url)) {
           tmpTemplate = tmpTemplate.Replace("[button:" + txt + "]", "");
          }
          else {
           tmpTemplate = tmpTemplate.Replace("[button:" + txt + "]", "<div class=AEButton onclick=\"" + script + ";\">" + label + "</div>");
          }
         }
         bp++;
         if (bp>5) break;
        }

        // Only the first "[video:url|width|height|addon]" is handled, with a 320x200 default size.
        // URLs containing vimeo.com become an iframe; the rest become an HTML5 video with addon
        // inserted as a raw attribute.
        if (tmpTemplate.Contains("[video:")) {
         //VIDEO tag
         int z1 = tmpTemplate.IndexOf("[video:");
         int z2 = tmpTemplate.IndexOf("]",z1+5);
         if (z2>0) {
          string data = tmpTemplate.Substring(z1+7,z2-z1-7);
          string url = data;
          string width="320";
          string height="200";
          string addon="";
          if (data.Contains("|")) {
           string[] videox = data.Split('|');
           url=videox[0];
           if (videox.Length>1) {
            width=videox[1];
           }
           if (videox.Length>2) {
            height=videox[2];
           }
           if (videox.Length>3) {
            addon=videox[3];
           }
          }
          if (url.Contains("vimeo.com")) {
           if (addon=="autoplay") {
            url = url + "?autoplay=1";
           }
           tmpTemplate = tmpTemplate.Replace("[video:" + data + "]", "<iframe src='" + url + "' width='" + width + "' height='" + height + "' frameborder='0' webkitAllowFullScreen mozallowfullscreen allowFullScreen></iframe>");
          }
          else {
           //HTML5 video
           tmpTemplate = tmpTemplate.Replace("[video:" + data + "]", "<video width='" + width + "' height='" + height + "' " + addon + " controls><source src='" + url + "'>HTML5 video</video>");
          }
         }
        }

        // Tested against strTemplate rather than the working copy, and opens the AEForm mail
        // dialog for the current page URL.
        if (strTemplate.Contains("[email]")) {
         //[email]
         string mailpage=simpleWeb.Url + "/_layouts/AEFormWebpart/AEForm.aspx?AEFormDialog=" + mailTemplate + "&pageUrl=" + HttpContext.Current.Request.Url.AbsoluteUri;
         string mailtag = "<img src='" + iconPath + "mail.png' style='vertical-align:bottom' width=16 title='E-Mail' onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + mailpage + "', title:'E-mail'})}tdql1();\" >&nbsp;&nbsp;";
         tmpTemplate = tmpTemplate.Replace("[email]", mailtag);
        }

        if (tmpTemplate.Contains("[rating]")) {
         int ratingWidth = 175;
         // iw is taken before the version check, so the iframe stays 175 wide while the container
         // shrinks on newer versions.
         int iw = ratingWidth;
         int iw2 = 70;
         string ratingUrl=simpleWeb.Url + "/_layouts/DradaBex/AERatingControl.aspx?IsDlg=1&list=" + listName.Replace("'","%27");
         if (SPVersion > 14) {
          ratingWidth = 95;
          iw2 = 40;
          ratingUrl=simpleWeb.Url + "/_layouts/15/DradaBex/AERatingControl.aspx?IsDlg=1&list=" + listName.Replace("'","%27");
         }
         if (!string.IsNullOrEmpty(_SiteName)) ratingUrl = ratingUrl + "&site=" + _SiteName;
         tmpTemplate = tmpTemplate.Replace("[rating]", "<div id=AEratingcontainer style='width:" + ratingWidth + "px;height:20px;padding-top:3px;padding-left:2px'>" +
       "<iframe id='AEDVRatingControl' style='position:absolute' width='" + iw + "' height='" + iw2 + "' src='" + ratingUrl + "&item=" + lidOpen + "' frameborder='0' scrolling='no' allowtransparency='true'></iframe></div>");
        }

        // For another site, root-relative href and src values in rich text are given that site's
        // protocol and host.
        if (!String.IsNullOrEmpty(siteName) && simpleSite != null) {
         //for RTE links relative to site
         string calleeURL = simpleSite.Protocol + "//" + simpleSite.HostName;
         if (trace) dmp += "<li>Site Domain=" + calleeURL;
         tmpTemplate=tmpTemplate.Replace("<a href=\"/", "<a href=\"" + calleeURL + "/");
         tmpTemplate=tmpTemplate.Replace(" src=\"/", " src=\"" + calleeURL + "/");
        }

        //add rendered text
        lit += tmpTemplate;

        #region audit

        // Audit holds comma-terminated login names. A new name ("user1," added to "a,b,") bumps
        // UniqueViews once, while Clicks grows on every view. The update reopens the item by GUID
        // with elevated rights, and SystemUpdate(false) leaves Modified and Editor unchanged.
        if (auditList && simpleList.Fields.ContainsField("Audit")){
         string strAudit = "";
         if (simpleItem["Audit"]!=null) strAudit=simpleItem["Audit"].ToString();
         if (trace) dmp += "<li>Audit=" + strAudit;
         //check unique views count column
         string uniqueViews = "UniqueViews";
         bool countUniqueViews=simpleList.Fields.ContainsField(uniqueViews);
         //check click count column
         bool countClicks=simpleList.Fields.ContainsField("Clicks");
         SPUser loggedUser = SPContext.Current.Web.CurrentUser;
         string lname = loggedUser.LoginName;
         if (trace) dmp += "<li>Login Name=" + lname;
         // With stripdomain (on by default), "DOMAIN\name" is stored as "name".
         if (stripDomain) {
          int startPos = lname.IndexOf("\\");
          if (startPos>0) lname = lname.Substring(startPos+1);
         }
         if (trace) dmp += "<li>Account=" + lname;
         if (!strAudit.Contains(lname + ",") || countClicks) {
          //only save first page view
          {
           Guid webGuid = simpleWeb.ID;
           Guid listGuid = simpleList.ID;
           int lid = lidOpen;
           SPSecurity.RunWithElevatedPrivileges(delegate() {
            using (SPSite spSite = new SPSite(fullUrl)) {
             using (SPWeb spWeb = spSite.OpenWeb(webGuid)) {
              spWeb.AllowUnsafeUpdates = true;
              try {
               SPList myList = spWeb.Lists[listGuid];
               SPListItem myListItem = myList.GetItemById(lid);
               bool itemUpdated = false;
               if (!strAudit.Contains(lname + ",")) {
                if (trace) dmp += "<br>adding account..";
                itemUpdated = true;
                strAudit = strAudit + lname + ",";
                myListItem["Audit"]=strAudit;
                if (countUniqueViews) {
                 //update unique page view count
                 int nuv=0;
                 if (myListItem[uniqueViews]!=null) {
                  string nuv0 = myListItem[uniqueViews].ToString();
                  if (trace) dmp+="<br>Unique Views=" + nuv0;
                  nuv=int.Parse(nuv0);
                 }
                 myListItem[uniqueViews]=nuv+1;
                }
               }
               if (countClicks) {
                //update click count
                itemUpdated = true;
                int cc=0;
                if (myListItem["Clicks"]!=null) {
                 string cc0 = myListItem["Clicks"].ToString();
                 if (trace) dmp+="<br>Clicks=" + cc0;
                 cc=int.Parse(cc0);
                }
                myListItem["Clicks"]=cc+1;
               }
               if (itemUpdated) myListItem.SystemUpdate(false);
               if (trace) dmp += " updated";
              }
              catch (Exception ex) {
               if (trace) dmp += "Audit Update Error: " + ex.Message + "<br>" + ex.StackTrace;
              }
             }
            }
           });
          }
         }
        }

        //just count clicks
        else if (simpleList.Fields.ContainsField("Clicks")) {
           Guid webGuid = simpleWeb.ID;
           Guid listGuid = simpleList.ID;
           int lid = lidOpen;
           SPSecurity.RunWithElevatedPrivileges(delegate() {
            using (SPSite spSite = new SPSite(fullUrl)) {
             using (SPWeb spWeb = spSite.OpenWeb(webGuid)) {
              spWeb.AllowUnsafeUpdates = true;
              try {
               SPList myList = spWeb.Lists[listGuid];
               SPListItem myListItem = myList.GetItemById(lid);
               int cc=0;
               if (myListItem["Clicks"]!=null) {
                string cc0 = myListItem["Clicks"].ToString();
                if (trace) dmp+="<br>Clicks=" + cc0;
                cc=int.Parse(cc0);
               }
               myListItem["Clicks"]=cc+1;
               myListItem.SystemUpdate(false);
               if (trace) dmp += " updated";
              }
              catch (Exception ex) {
               if (trace) dmp += "Clicks Update Error: " + ex.Message + "<br>" + ex.StackTrace;
              }
             }
            }
           });
        }
#endregion
       }
      }
      // Disposes only what this method opened; the context web and the context site set for
      // lookups are left alone.
      if (!String.IsNullOrEmpty(siteName) || subWebOpened) {
       if (foreignSite) simpleSite.Dispose();
       simpleWeb.Dispose();
      }
      // Jump target when the sub-web cannot be opened.
      EndRendering:;
     }
     catch (Exception ex) {
      // Any list-path failure is shown with its stack trace in the output.
      lit+="<br>Site or List Error:" + ex.Message;
      lit+="<li>" + ex.StackTrace;
     }
    }
    else {
     if (trace) dmp+= "Webpart not connected..";
    }
   }

   // Written before lit, so this script runs before the template's HTML exists.
   if (!string.IsNullOrEmpty(javaScript)) {
    writer.Write("<script type='text/javascript'>" + javaScript + "</script>");
   }

   string userAgent = (HttpContext.Current.Request.UserAgent ?? "").ToLower();
   // A useragent query parameter overrides the browser string, which drives the Chrome-specific
   // CSS and print script.
   string testUserAgent = HttpContext.Current.Request.QueryString["useragent"];
   if (!string.IsNullOrEmpty(testUserAgent)) userAgent = testUserAgent;
   bool isChrome = userAgent.Contains("chrome/");
   if (trace) dmp += "<li>UserAgent=" + HttpUtility.HtmlEncode(userAgent) + "|Chrome=" + isChrome;
   // The built-in button styles are always present, followed by Css, the css option, the ribbon
   // hide rule, the Chrome dialog rule and the table-of-contents rules.
   string styleSheet= ".AEButton {color:#444;min-width:6em;padding:7px 10px;xborder:1px solid #ababab;background-color:#fdfdfd;font:11px Segoe UI;vertical-align:middle;width:110px;text-align:center;cursor:pointer;display:inline-block} .AEButton:hover {background-color:#e0e0e0} " + _Css;
   if (!string.IsNullOrEmpty(style)) {
    styleSheet = styleSheet + style;
   }
   if (HttpContext.Current.Request.QueryString["ribbon"]=="0") {
    styleSheet = styleSheet + " #s4-ribbonrow {display:none}";
   }
   if (isChrome) {
    //to solve chrome issue with dialogue
    styleSheet = styleSheet + " .ms-dlgContent {position:fixed !important}";
   }
   if (tocOption) {
    //Table of Content styles
    styleSheet = styleSheet + " .AEtoc {-webkit-padding-start:20px} .AEanchor:hover {text-decoration:none} .AEtop {color:inherit;font-size:12px;vertical-align:super} .AEtoclink {color:inherit}";
   }
   if (!string.IsNullOrEmpty(styleSheet)) {
    lit += "<style>" + styleSheet + "</style>";
   }
   
   //EnforceChildControls on filtercombo
   if (hasFilterCombo) {
    EnsureChildControls();
    RenderChildren(writer);
   }

   // On version 15 and above the dialog script is loaded on demand so the showModalDialog links
   // work.
   if (SPVersion >= 15) {
    lit += "<script type=\"text/javascript\">\n";
    lit += "SP.SOD.executeFunc('sp.ui.dialog.js', 'SP.UI.ModalDialog.showModalDialog', null);\n";
    lit += "</script>\n";
   }



   if (printButton) {
    lit += "<script type='text/javascript'>";
    // The Chrome variant copies the page head into a new window; the other variant writes a whole
    // document with head scripts stripped, using a time-stamped window name.
    if (isChrome) {
     lit += @"function printAEDV() {
                      var printingHead = '';
                      if (document.getElementsByTagName != null) {
                        var HeadData= document.getElementsByTagName('HEAD');
                        if (HeadData.length > 0)
                        printingHead += HeadData[0].innerHTML;
                      }
                      var printingHTML = '<body style=\""background-color:white\"">\n';
                      printingHTML += '<div class=ms-WPBody>';
                      var wpData = document.getElementById('AEDVprint').innerHTML;
                      printingHTML += wpData;
                      printingHTML += '</div></body>';
                      var printWindow = window.open('','PrintWebPart','toolbar,width=800,height=600,scrollbars,resizable,menubar');
                      printWindow.document.head.innerHTML = printingHead;
                      printWindow.document.body.innerHTML = printingHTML;
                      printWindow.document.close();
                      printWindow.focus();
                      printWindow.print();
                    }</script>";
    }
    else {
     lit += @"function printAEDV() {
                      var printingHTML = '<HTML><HEAD>\n';
                      if (document.getElementsByTagName != null) {
                        var HeadData= document.getElementsByTagName('HEAD');
                        if (HeadData.length > 0) {
                          var head = HeadData[0].innerHTML;
                          head = head.replace(/<\s*script[^>]*>[\s\S]*?(<\s*\/script[^>]*>|$)/ig, '');
                          printingHTML += head;
                        }
                      }
                      printingHTML += '\n</HEAD><BODY style=\""background-color:white\"">\n';
                      printingHTML += '<div class=ms-WPBody>';
                      var wpData = document.getElementById('AEDVprint').innerHTML;
                      printingHTML += wpData;
                      printingHTML += '</div></BO';
                      printingHTML += 'DY></HTML>';
                      var uniqueName = new Date();
                      var windowName = 'PrintWebPart' + uniqueName.getTime();
                      var printWindow = window.open('',windowName,'toolbar,width=800,height=600,scrollbars,resizable,menubar');
                      printWindow.document.open();
                      printWindow.document.write(printingHTML);
                      printWindow.document.close();
                      printWindow.focus();
                      printWindow.print();
                    }</script>";
    }
   }

   // Authors with AddAndCustomizePages get the edit link; the "??" placeholders are replaced with
   // wpInstance so each part on the page has its own functions.
   if (_EditButton || string.IsNullOrEmpty(strMyTemplate)) {
    if (SPContext.Current.Web.DoesUserHavePermissions(SPBasePermissions.AddAndCustomizePages)) {
     string script = "<script type='text/javascript'>";
     script += @"function openAEDVEditTemplateDialog??(s,tit,prop) {
                            var htmlElement = document.createElement('p');
                            var div = document.createElement('div');
                            var tex = s.replace(/squot/g, '\'');
                            tex = tex.replace(/´/g, '\r\n');
                            tex+= '<div align=right style=\'margin-top:16px\'><span style=\'display:block;padding:7px;font-size:11px;border:1px solid #ababab;text-align:center;height:13px;width:60px\' class=AEDVsave><a style=\'color:#404040\' href=\'javascript:saveAEDVEditTemplateDialog??(""' + prop + '"")\'>Save</a></span></div>';
                            div.innerHTML = tex;
                            div.style.padding = '10px';
                            div.className = 'AEPopup';
                            htmlElement.appendChild(div);
                            var options = SP.UI.$create_DialogOptions();
                            options.title = tit;
                            options.html = htmlElement;
                            SP.UI.ModalDialog.showModalDialog(options);
                          }";
     script += "\n";
     script += "function saveAEDVEditTemplateDialog??(prop) {\n";
     script+= "  var rc = '" + webPartID + "' + document.getElementById('AEDVtex').value;\n";
     // This prefix is the 85 characters CreateChildControls cuts off to find the property name.
     script+= "  __doPostBack('ctl00$m$g_9e53b597_b17e_4e20_bcef_ac36959260ac$g_9e53b597_b17e_4e20_bcef_ac36959260ac' + prop,rc);\n";
     script+= "}\n";
     script+= "</script>\n";
     script = script.Replace("EditTemplateDialog??","EditTemplateDialog" + wpInstance);
     writer.Write(script);
     writer.Write("<div>");
     string textareaTag = "<textarea id=squotAEDVtexsquot rows=40 cols=110 style=squotfont:12px Consolas;background:#f0f0f0;border:nonesquot>";
     // Template text goes into an inline JavaScript string: apostrophes become "squot" and quotes
     // become &quot;. The dialog script turns squot back into apostrophes and ´ back into line
     // breaks, which also restores the textarea's AEDVtex ID.
     string textarea = textareaTag + strMyTemplate.Replace("'","squot").Replace("\"","&quot;") + "</textarea>";
     string editLink = "onclick=\"javascript:openAEDVEditTemplateDialog" + wpInstance + "('" + textarea + "','Edit Template','Template');\" href='#'>";
     writer.Write("<div style='margin-bottom:8px'><a class=AEDVEditButton " + editLink + "<img src='/_layouts/images/wpedit.gif' border=0 title='Edit Template..'> Edit Template..</a></div>");
     writer.Write("</div>");
     lit += "<style>.AEDVsave:hover {background:#e6f2fa}</style>";
    }
   }
   // The buffered template, styles and scripts appear after the edit link.
   writer.Write(lit);

   // Runs after lit, so the tab elements exist when the first tab is opened.
   if (!string.IsNullOrEmpty(javaScriptAfter)) {
    writer.Write("<script type='text/javascript'>" + javaScriptAfter + "</script>");
   }
   if (trace) {
    writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em;clear:both'>" + dmp + "</ul>");
   }
   // Jump target of the not-found and iCal error paths, which skip all remaining output.
   SkipRendering:;
  }

 }
  
}
