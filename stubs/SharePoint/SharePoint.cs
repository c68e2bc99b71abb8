// Stand-in for SharePoint (Microsoft.SharePoint.dll), the host that can't be had here: only the
// types and members that the web part calls, over an in-memory site, plus the few constructors and
// adders that a host needs to lay one out.
using System;
using System.Collections.Generic;
using System.Web;

namespace Microsoft.SharePoint
{
    public enum SPListTemplateType { PictureLibrary = 109, WebPageLibrary = 119 }

    public enum PAGETYPE { PAGE_EDITFORM = 6 }

    public class SPContext
    {
        public static SPContext Current { get; set; }
        public SPWeb Web { get; set; }
        public SPListItem ListItem { get; set; }
        public SPRegionalSettings RegionalSettings { get; } = new SPRegionalSettings();
    }

    public class SPRegionalSettings
    {
        public uint LocaleId { get; set; } = 1033;
    }

    public class SPWeb
    {
        // The files of every folder, by their full URL.
        readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        public SPWeb(string url) { Url = url; }
        public string Url { get; }
        public SPListCollection Lists { get; } = new SPListCollection();

        public SPFolder GetFolder(string url) { return new SPFolder(this, url.Trim('/')); }

        // Takes a full URL under this site whose path holds none of the characters that SharePoint
        // forbids in names.
        public SPFile GetFile(string url)
        {
            if (!url.StartsWith(Url + "/", StringComparison.OrdinalIgnoreCase) || url.IndexOfAny("\"#%*:<>?\\|".ToCharArray(), Url.Length) >= 0)
                throw new ArgumentException("Invalid file URL: " + url);
            byte[] content;
            files.TryGetValue(url, out content);
            return new SPFile(content);
        }

        internal void Store(string url, byte[] content) { files[url] = content; }
    }

    public class SPListCollection : List<SPList>
    {
        public SPList this[string title]
        {
            get { return Find(list => list.Title == title) ?? throw new ArgumentException("No list titled " + title); }
        }
    }

    public class SPList
    {
        // The saved fields of each item; item ID n is row n - 1.
        readonly List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();

        public SPList(string title, SPListTemplateType baseTemplate)
        {
            Title = title;
            BaseTemplate = baseTemplate;
            Forms[PAGETYPE.PAGE_EDITFORM] = new SPForm { ServerRelativeUrl = "/" + title + "/Forms/EditForm.aspx" };
        }

        public string Title { get; }
        public SPListTemplateType BaseTemplate { get; }
        public Dictionary<PAGETYPE, SPForm> Forms { get; } = new Dictionary<PAGETYPE, SPForm>();

        public SPListItem AddItem()
        {
            rows.Add(new Dictionary<string, object>());
            return GetItemById(rows.Count);
        }

        // A new copy of the item as last saved, as each request of SharePoint's gets one.
        public SPListItem GetItemById(int id) { return new SPListItem(this, id, new Dictionary<string, object>(rows[id - 1])); }

        internal void Save(int id, Dictionary<string, object> fields) { rows[id - 1] = new Dictionary<string, object>(fields); }
    }

    public class SPForm
    {
        public string ServerRelativeUrl { get; set; }
    }

    public class SPListItem
    {
        readonly SPList list;
        readonly Dictionary<string, object> fields;

        internal SPListItem(SPList list, int id, Dictionary<string, object> fields)
        {
            this.list = list;
            this.fields = fields;
            ID = id;
        }

        public int ID { get; }

        public object this[string fieldName]
        {
            get { object value; fields.TryGetValue(fieldName, out value); return value; }
            set { fields[fieldName] = value; }
        }

        // Saves the fields; the stand-in keeps no modified time, editor or versions.
        public void SystemUpdate(bool incrementListItemVersion) { list.Save(ID, fields); }
    }

    public class SPFolder
    {
        readonly SPWeb web;

        internal SPFolder(SPWeb web, string url)
        {
            this.web = web;
            Url = url;
            Files = new SPFileCollection(this);
        }

        public string Url { get; }
        public SPFileCollection Files { get; }

        public class SPFileCollection
        {
            readonly SPFolder folder;
            internal SPFileCollection(SPFolder folder) { this.folder = folder; }

            public void Add(string urlOfFile, byte[] file) { folder.web.Store(folder.web.Url + "/" + folder.Url + "/" + urlOfFile, file); }
        }
    }

    public class SPFile
    {
        readonly byte[] content;
        internal SPFile(byte[] content) { this.content = content; }
        public bool Exists { get { return content != null; } }
        public byte[] OpenBinary() { return content; }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPEncode
    {
        public static string HtmlEncode(string keyword) { return HttpUtility.HtmlEncode(keyword); }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    public class WebPart : System.Web.UI.WebControls.WebParts.WebPart { }
}

namespace Microsoft.SharePoint.WebControls
{
    // SharePoint's controls live here; the web part names the namespace but uses none of them.
    internal static class NamespaceMarker { }
}
