/*
 * Starts the example site with the example/start script on a free loopback port and waits until
 * its home page answers. Each test drives the page as a browser would: it reads the current page,
 * copies its hidden form fields, and posts a multipart Upload click to /Default.aspx. The tests
 * then check the reply, the wiki text the home page now shows, and the bytes served for the stored
 * picture.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// The example site as example/start serves it, on a free loopback port; stopped after the tests.
public class ExampleSite : IDisposable
{
    public readonly HttpClient Client = new HttpClient();
    readonly Process start;

    public ExampleSite()
    {
        // Binding port 0 makes the OS choose a free port; the listener is stopped again so the
        // site itself can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
        listener.Stop();
        Url = "http://127.0.0.1:" + port;
        // The script path is four levels above the test output directory.
        var info = new ProcessStartInfo("bash", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../example/start")) { UseShellExecute = false };
        info.EnvironmentVariables["PORT"] = port;
        start = Process.Start(info);
        Client.BaseAddress = new Uri(Url);
        // Retries every 500 ms; the filter swallows failures only while under three minutes have
        // passed and the script is still running, so a later failure escapes and fails the
        // fixture.
        for (var deadline = DateTime.Now.AddMinutes(3); ; Thread.Sleep(500))
        {
            try { Client.GetStringAsync("/").Wait(); return; }
            catch (Exception) when (DateTime.Now < deadline && !start.HasExited) { }
        }
    }

    public string Url { get; }

    public void Dispose()
    {
        // Signals the bash process with kill and then waits for it to end.
        Process.Start("kill", start.Id.ToString()).WaitForExit();
        start.WaitForExit();
    }
}

/// <summary>
/// xUnit builds one ExampleSite for the whole class, so uploads from one test remain on the site
/// for the others.
/// </summary>
public class UploadTests : IClassFixture<ExampleSite>
{
    readonly ExampleSite site;

    public UploadTests(ExampleSite site) { this.site = site; }

    // Posts the page back as a click on Upload does, with the file chosen (an empty name for none).
    string Upload(string fileName, byte[] content)
    {
        // A fresh GET gives the hidden fields that match the page's current state.
        string page = site.Client.GetStringAsync("/").Result;
        var form = new MultipartFormDataContent();
        // __EVENTTARGET is skipped here because it is added once below with the button's name.
        foreach (Match hidden in Regex.Matches(page, "type=\"hidden\" name=\"(\\w+)\" id=\"\\w+\" value=\"([^\"]*)\""))
            if (hidden.Groups[1].Value != "__EVENTTARGET")
                form.Add(new StringContent(hidden.Groups[2].Value), hidden.Groups[1].Value);
        // The target is the first __doPostBack argument in the page, whose quotes appear
        // HTML-encoded as &#39;.
        form.Add(new StringContent(Regex.Match(page, "__doPostBack\\(&#39;(.+?)&#39;").Groups[1].Value), "__EVENTTARGET");
        var file = new ByteArrayContent(content ?? new byte[0]);
        // Setting the header without validation sends the file name as given, even an empty one or
        // one containing '#'.
        file.Headers.TryAddWithoutValidation("Content-Disposition", string.Format("form-data; name=\"{0}\"; filename=\"{1}\"",
            Regex.Match(page, "type=\"file\" name=\"(.+?)\"").Groups[1].Value, fileName));
        form.Add(file);
        return site.Client.PostAsync("/Default.aspx", form).Result.Content.ReadAsStringAsync().Result;
    }

    // The wiki page's text as the page shows it above the form.
    static string WikiText(string page) { return Regex.Match(page, "<body>\\s*(.*?)\\s*<form", RegexOptions.Singleline).Groups[1].Value; }

    string WikiText() { return WikiText(site.Client.GetStringAsync("/").Result); }

    [Fact]
    public void UploadStoresImageInsertsItIntoWikiPageAndLinksReload()
    {
        var image = new byte[] { 137, 80, 78, 71, 1 };
        string page = Upload("job.png", image);

        Assert.Contains("Upload has been successfully completed", page);
        Assert.Contains("<a href=\"/Wiki/Forms/EditForm.aspx?ID=1\">By clicking here</a>", page);
        Assert.EndsWith("<img src=\"" + site.Url + "/Pictures/job.png\" border=\"0\" alt=\"job.png\"></DIV>", WikiText());
        Assert.Equal(image, site.Client.GetByteArrayAsync("/Pictures/job.png").Result);
    }

    [Fact]
    public void ExistingFileIsNotOverwrittenButLinkedAgain_EmptyOrInvalidUploadChangesNothing()
    {
        Upload("o'k.png", new byte[] { 1 });
        string page = Upload("o'k.png", new byte[] { 2 });

        // The apostrophe comes back HTML-encoded.
        Assert.Contains("The file: o&#39;k.png already exists", page);
        Assert.DoesNotContain("successfully", page);
        Assert.Equal(new byte[] { 1 }, site.Client.GetByteArrayAsync("/Pictures/o'k.png").Result);
        // Two images: the second upload links the existing file again instead of replacing it.
        Assert.Equal(2, Regex.Matches(WikiText(), "alt=\"o&#39;k.png\"").Count);

        string before = WikiText();
        // A null content is sent as an empty file part.
        page = Upload("", null);
        Assert.Equal(before, WikiText(page));
        Assert.Equal(before, WikiText());
        Assert.DoesNotContain("By clicking here", page);

        // A name that gives no valid URL stores nothing, so nothing is linked.
        page = Upload("a#b.png", new byte[] { 3 });
        Assert.Equal(before, WikiText());
        Assert.DoesNotContain("By clicking here", page);
    }
}
