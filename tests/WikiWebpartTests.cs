/*
 * Lays out an in-memory site that holds only a wiki library, makes it the current context, and
 * renders the web part to a string to check which prompt it shows; it also checks the design-time
 * HTML.
 */
using System.IO;
using System.Web.UI;
using Microsoft.SharePoint;
using Xunit;

public class WikiWebpartTests
{
    [Fact]
    public void SiteWithoutPictureLibraryShowsCreatePrompt()
    {
        var web = new SPWeb("http://127.0.0.1");
        var wiki = new SPList("Wiki", SPListTemplateType.WebPageLibrary);
        web.Lists.Add(wiki);
        // SPContext.Current is static, so it must be set before rendering.
        SPContext.Current = new SPContext { Web = web, ListItem = wiki.AddItem() };
        var writer = new StringWriter();
        new WikiWebpart.WikiWebpart().RenderControl(new HtmlTextWriter(writer));
        Assert.Contains("<strong>Create the Picture Library</strong>", writer.ToString());
        Assert.DoesNotContain("Upload image", writer.ToString());
    }

    [Fact]
    public void DesignTimeHtmlIsTheEncodedText()
    {
        Assert.Equal("Building the Upload WebPart", new WikiWebpart.WikiWebpart().GetDesignTimeHtml());
    }
}
