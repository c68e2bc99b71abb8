<%@ Application Language="C#" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<script runat="server">
    // Plays SharePoint's part: one in-memory site with a picture library and a wiki page.
    static SPWeb web;
    static SPList wiki;

    void Application_Start()
    {
        web = new SPWeb("http://127.0.0.1:" + (Environment.GetEnvironmentVariable("PORT") ?? "8080"));
        web.Lists.Add(new SPList("Pictures", SPListTemplateType.PictureLibrary));
        wiki = new SPList("Wiki", SPListTemplateType.WebPageLibrary);
        web.Lists.Add(wiki);
        SPListItem page = wiki.AddItem();
        page["WikiField"] = "<div>Welcome to the wiki.</div>";
        page.SystemUpdate(false);
    }

    void Application_BeginRequest()
    {
        SPContext.Current = new SPContext { Web = web, ListItem = wiki.GetItemById(1) };
        // The picture library's files are served from the site, as SharePoint does.
        SPFile file = Request.Path.StartsWith("/Pictures/") ? web.GetFile(web.Url + Request.Path) : null;
        if (file != null && file.Exists)
        {
            Response.ContentType = MimeMapping.GetMimeMapping(Request.Path);
            Response.BinaryWrite(file.OpenBinary());
            Response.End();
        }
    }
</script>
