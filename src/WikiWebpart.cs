/*
 * Lets a SharePoint page user upload an image into a picture library and append an img tag for it
 * to the current wiki page's content. The constructor loads localized resources for the site's
 * locale. CreateChildControls fills in any missing library names, then builds either an upload row
 * or a notice. Clicking the button runs UploadFile and then InsertImageIntoWikiPage, and Render
 * writes the table followed by _Message, the HTML status text these steps build up in turn.
 */
using System;
using System.Xml.Serialization;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace WikiWebpart
{
    public class WikiWebpart : Microsoft.SharePoint.WebPartPages.WebPart
    {
        /// <summary>
        /// Created in CreateChildControls; Render reaches it only after EnsureChildControls, so the
        /// table exists before it is drawn.
        /// </summary>
        private HtmlTable _Table;

        [WebBrowsable(true),
         Personalizable(true),
         WebDisplayName("Wiki Documentlibrary"),
         WebDescription("Enter the Wiki-Dokumentlibrary")]
        public string WikiLib
        {
            get { return _WikiLib; }
            set { this._WikiLib = value; }
        }

        [WebDescription("Enter the Picture Library"),
        WebDisplayName("Picture Library"),
         WebBrowsable(true),
         Personalizable(true)]
        public string PicLib
        {
            get { return _PicLib; }
            set { this._PicLib = value; }
        }

        string _WikiLib = string.Empty;
        string _PicLib = string.Empty;
        /// <summary>
        /// Holds HTML that Render writes unescaped, so every caller that places exception text here
        /// HTML-encodes it first.
        /// </summary>
        string _Message = string.Empty;

        private FileUpload _file;
        private HtmlButton _button;
        readonly System.Globalization.CultureInfo cult;
        readonly System.Resources.ResourceManager rm;

        #region "Constructor"

        public WikiWebpart()
        {
            this.rm = new System.Resources.ResourceManager("WikiWebpart.Localization", this.GetType().Assembly);
            // The culture is fixed once, at construction, and used for every resource lookup
            // afterwards.
            this.cult = GetCultureInfo();
        }
        #endregion

        protected override void CreateChildControls()
        {
            try
            {
                _Table = new HtmlTable();
                Controls.Add(_Table);
                // Runs before the check below so that empty library names can be filled from the
                // site's own lists.
                GetLibraryNames(SPContext.Current.Web);
                // Both names are needed, since the upload targets the picture library and the edit
                // link uses the wiki library.
                if (!String.IsNullOrEmpty(_WikiLib) && !String.IsNullOrEmpty(_PicLib))
                {
                    ///<summary>new HtmlTableRow</summary>
                    var row = new HtmlTableRow();

                    ///<summary>HtmlTableCell for Label</summary>
                    var cell = new HtmlTableCell { InnerText = string.Format("{0} ", rm.GetString("UploadImage", cult)) };
                    row.Controls.Add(cell);
                    // Add FileUpload to HtmlTableCell
                    var cell1 = new HtmlTableCell();
                    _file = new FileUpload();
                    cell1.Controls.Add(_file);
                    row.Controls.Add(cell1);

                    // Add Button to HtmlTableCell
                    var cell2 = new HtmlTableCell();
                    _button = new HtmlButton { InnerText = this.rm.GetString("Upload", cult) };
                    // The handler is attached while the controls are built, so the click raised on
                    // postback can reach it.
                    _button.ServerClick += _button_ServerClick;
                    cell2.Controls.Add(_button);
                    row.Controls.Add(cell2);

                    // Add the row to the table
                    _Table.Controls.Add(row);
                }
                else
                {
                    ///<summary>Create the Picture Library</summary>
                    _Message =
                        String.Format(
                            "<div style=\"padding: 20px; margin: 20px; border-style: groove; position: absolute; top: 50%; left: 45%; background-color: #FFFFFF;\" align=\"center\">{0}<strong>{1}</strong></div>",
                            _Message, rm.GetString("CreatePictureLibrary", cult));
                }
            }
            catch (Exception ex)
            {
                // Replaces any earlier message, so a failure here shows only its own encoded text.
                _Message = Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(ex.Message);
            }
        }

        ///<summary>
        /// Draw All
        /// </summary>
        /// <param name="writer"></param>
        protected override void Render(HtmlTextWriter writer)
        {
            try
            {
                // Guarantees CreateChildControls has run, so _Table and _Message are set before
                // output.
                EnsureChildControls();
                _Table.RenderControl(writer);
                writer.Write(_Message);
            }
            catch (Exception ex)
            {
                // Any rendering failure writes the localized error label with the full encoded
                // exception, stack trace included.
                writer.Write(string.Format("{0}:\r\n{1}", rm.GetString("Error", cult), Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(ex.ToString())));
            }
        }

        ///<summary>
        /// Buttonclick
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _button_ServerClick(object sender, EventArgs e)
        {
            // An empty byte array means no file was chosen, so nothing is uploaded or inserted.
            if (_file.FileBytes != null && _file.FileBytes.Length != 0)
            {
                SPWeb web = SPContext.Current.Web;
                // The append runs when the file was stored or already exists, so an existing
                // image is linked again; a failed upload appends nothing.
                if (UploadFile(web))
                    InsertImageIntoWikiPage(web, _file.FileName);
            }
        }

        ///<summary>
        /// Upload in the PictureLibrary
        /// </summary>
        /// <param name="web"></param>
        /// <returns>true when the file is in the picture library</returns>
        private bool UploadFile(SPWeb web)
        {
            try
            {
                // The folder is looked up by the configured picture library name.
                SPFolder imgLib = web.GetFolder(_PicLib);
                SPFile file;
                try
                {
                    // For a file "a.png" in a folder whose URL is "Pics", this yields the web URL
                    // + "/Pics/a.png".
                    string strFileURL = web.Url + "/" + imgLib.Url + "/" + _file.FileName;
                    file = web.GetFile(strFileURL);
                }
                catch (ArgumentException)
                {
                    // A file name that yields an invalid URL ends the upload silently, keeping any
                    // earlier message, and reports the failure to the caller.
                    return false;
                }

                // An existing file is never overwritten; the method still returns true, so the
                // caller inserts a link to the stored copy.
                if (file.Exists == false)
                {
                    imgLib.Files.Add(_file.FileName, _file.FileBytes);
                    _Message = string.Format("{0} ", rm.GetString("UploadCompleted", cult));
                }
                else
                {
                    // The FileExists resource is a format string whose {0} receives the encoded
                    // file name.
                    _Message = string.Format(rm.GetString("FileExists", cult), Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(_file.FileName)) + " ";
                }
                return true;
            }
            catch (Exception e)
            {
                _Message = Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(e.Message);
                return false;
            }
        }

        ///<summary>
        /// Get the Libraries
        /// </summary>
        /// <param name="web"></param>
        private void GetLibraryNames(SPWeb web)
        {
            // Scans only when a name is missing, and then it reassigns both names, so a configured
            // name can be replaced. When several lists match a template, the last one enumerated
            // wins.
            if (String.IsNullOrEmpty(_WikiLib) || String.IsNullOrEmpty(_PicLib))
            {
                foreach (SPList list in web.Lists)
                {
                    if (list.BaseTemplate == SPListTemplateType.PictureLibrary)
                    {
                        _PicLib = list.Title;
                        PicLib = list.Title;
                    }
                    if (list.BaseTemplate == SPListTemplateType.WebPageLibrary)
                    {
                        _WikiLib = list.Title;
                        WikiLib = list.Title;
                    }
                }
            }
        }

        ///<summary>
        /// Set the url in the item
        /// </summary>
        /// <param name="web"></param>
        private void InsertImageIntoWikiPage(SPWeb web, string Filename)
        {
            try
            {
                // An unknown name makes this lookup throw, which the catch below turns into the
                // error message; the list is needed only for the edit form link.
                SPList wikiList = web.Lists[_WikiLib];
                SPListItem currentItem = SPContext.Current.ListItem;
                if (currentItem != null && (currentItem["WikiField"] != null))
                {
                    // The uppercased copy serves only to find the last closing div regardless of
                    // case; the original text is cut at that index. Example: for "<div>Hi</div>",
                    // lastIndex is 7, and the new value is "<div>Hi" + the img tag + "</DIV>".
                    string wikitext = currentItem["WikiField"].ToString().ToUpper();
                    int lastIndex = wikitext.LastIndexOf("</DIV>");
                    // Without a closing div nothing is inserted, and the upload message is left as
                    // it is.
                    if (lastIndex == -1)
                        return;

                    // This path uses the picture library name, whereas UploadFile used the
                    // folder's own URL, so the two agree only when the name matches the folder
                    // URL.
                    string strFileURL = string.Format("{0}/{1}/{2}", web.Url, _PicLib, Filename);
                    string newText = string.Format("<img src=\"{0}\" border=\"0\" alt=\"{1}\">",
                        Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(strFileURL),
                        Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(Filename));
                    currentItem["WikiField"] = string.Format("{0}{1}</DIV>", currentItem["WikiField"].ToString().Substring(0, lastIndex), newText);

                    // Saves without creating a new version and without updating the modified-by
                    // and modified-time fields.
                    currentItem.SystemUpdate(false);
                    // Points to the wiki list's edit form for this item, with the item's ID in the
                    // query string.
                    string reviewPageUrl = String.Format("{0}?ID={1}", wikiList.Forms[PAGETYPE.PAGE_EDITFORM].ServerRelativeUrl, currentItem.ID);
                    // Wraps the upload status already stored in _Message together with the reload
                    // link.
                    _Message = string.Format(
                        "<div style=\"padding: 20px; margin: 20px; border-style: groove; position: absolute; top: 50%; left: 45%; background-color: #FFFFFF;\" align=\"center\">{0}<br/><strong>{1} <a href=\"{2}\">{3}</a></strong>.</div>",
                        _Message, rm.GetString("Reload1", cult), reviewPageUrl, rm.GetString("Reload2", cult));
                }
            }
            catch (Exception e)
            {
                // Overwrites the upload status, so a failed insert shows only the error.
                _Message = string.Format("{0}:\r\n{1}", rm.GetString("Error", cult), Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(e.Message));
            }
        }

        public string GetDesignTimeHtml()
        {
            // The resource text is encoded before it is returned.
            return Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(rm.GetString("DesignTimeHTML", cult));
        }

        /// <summary>
        /// Culture to use in localized strings
        /// </summary>
        /// <returns></returns>
        private static System.Globalization.CultureInfo GetCultureInfo()
        {
            System.Globalization.CultureInfo cult;
            try
            {
                // The locale ID is a Windows LCID; with no current context or an unknown ID, the
                // catch falls back to 1033.
                uint nLcid = SPContext.Current.RegionalSettings.LocaleId;
                cult = new System.Globalization.CultureInfo((int)nLcid);
            }
            catch
            {
                ///<summary>1033 = en-us</summary>
                cult = new System.Globalization.CultureInfo(1033);
            }
            return cult;
        }
    }
}
