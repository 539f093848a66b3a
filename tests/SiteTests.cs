/*
 * End-to-end tests that drive the running web site over HTTP. The Site fixture starts the host
 * once per test class and waits for the landing page. Each test then posts the form as a browser
 * would and checks the status span, the generated image links and the downloaded images. Gradient
 * and AssertGray are shared with RuleTests, and Png turns a gradient into upload bytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

public class Site : IDisposable
{
    public readonly HttpClient Client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8090/") };
    /// <summary>
    /// The script path is resolved against the working directory and is given the same port the
    /// client targets.
    /// </summary>
    private readonly Process host = Process.Start("bash", Path.GetFullPath("../../../../host/start") + " 8090");

    public Site()
    {
        // Polls once a second for up to 120 tries, and Wait reports a failed request as an
        // AggregateException. If the site never answers, the constructor still returns, and the
        // tests then fail on their own requests.
        for (int tries = 0; tries < 120; tries++)
        {
            try
            {
                Client.GetStringAsync("Landing.aspx").Wait();
                return;
            }
            catch (AggregateException)
            {
                System.Threading.Thread.Sleep(1000);
            }
        }
    }

    public void Dispose()
    {
        // Stops the host by sending kill to the bash process id and waits for kill to finish.
        Process.Start("kill", host.Id.ToString()).WaitForExit();
    }
}

public class SiteTests : IClassFixture<Site>
{
    private readonly HttpClient client;

    public SiteTests(Site site)
    {
        client = site.Client;
    }

    internal static Bitmap Gradient(int width, int height)
    {
        Bitmap bitmap = new Bitmap(width, height);
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Red rises with x, green rises with y, and blue stays at 200. At width 40 and x =
                // 39, integer division gives 255 * 39 / 40 = 248.
                bitmap.SetPixel(x, y, Color.FromArgb(255 * x / width, 255 * y / height, 200));
            }
        }
        return bitmap;
    }

    internal static void AssertGray(Bitmap bitmap)
    {
        // Samples every seventh row and column, starting at 0.
        for (int y = 0; y < bitmap.Height; y += 7)
        {
            for (int x = 0; x < bitmap.Width; x += 7)
            {
                Color pixel = bitmap.GetPixel(x, y);
                Assert.True(pixel.R == pixel.G && pixel.G == pixel.B, pixel.ToString());
            }
        }
    }

    private static byte[] Png(int width, int height)
    {
        MemoryStream stream = new MemoryStream();
        Gradient(width, height).Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    private string Post(string fileName, byte[] file, string url = "", bool grayscale = false, string comment = "")
    {
        // The page is fetched first because a Web Forms postback must send back its __VIEWSTATE
        // and __EVENTVALIDATION hidden values.
        string form = client.GetStringAsync("Landing.aspx").Result;
        MultipartFormDataContent content = new MultipartFormDataContent();
        foreach (string field in new[] { "__VIEWSTATE", "__EVENTVALIDATION" })
        {
            content.Add(new StringContent(Regex.Match(form, "id=\"" + field + "\" value=\"([^\"]*)\"").Groups[1].Value), field);
        }
        // A non-empty url selects the URL source even when file bytes are also sent.
        content.Add(new StringContent(url == "" ? "FileOrUrlFile" : "FileOrUrlUrl"), "FileOrUrl");
        content.Add(new ByteArrayContent(file), "SelectFileToUpload", "\"" + fileName + "\"");
        content.Add(new StringContent(url), "UrlToProcess");
        // The checkbox is sent only when checked, as a browser does.
        if (grayscale)
        {
            content.Add(new StringContent("on"), "CreateGrayscale");
        }
        content.Add(new StringContent(comment), "Comments");
        content.Add(new StringContent("Upload"), "UploadSelectedFile");
        string page = client.PostAsync("Landing.aspx", content).Result.Content.ReadAsStringAsync().Result;
        // Singleline lets the lazy match cross line breaks, so only the span's inner HTML is
        // returned.
        return Regex.Match(page, "<span id=\"Status\">(.*?)</span>", RegexOptions.Singleline).Groups[1].Value;
    }

    private static List<string> Links(string html, string prefix)
    {
        List<string> links = new List<string>();
        // Captures the path from images/ onward, so status links (prefix "") and results-page
        // links (prefix "../") compare equal.
        foreach (Match link in Regex.Matches(html, "href=\"" + prefix + "(images/[^\"]+)\""))
        {
            links.Add(link.Groups[1].Value);
        }
        return links;
    }

    private void AssertVariants(List<string> links, string name, int width, int height, bool grayscale)
    {
        List<string> ofName = links.FindAll(l => l.Contains("/" + name));
        // Expects six sizes per image, doubled when gray copies are made.
        Assert.Equal(grayscale ? 12 : 6, ofName.Count);
        foreach (string link in ofName)
        {
            // The digits right after the name, with leading zeros dropped, give the expected
            // longest side.
            int size = int.Parse(Regex.Match(link, name + "0*([0-9]+)").Groups[1].Value);
            using (Bitmap variant = new Bitmap(new MemoryStream(client.GetByteArrayAsync(link).Result)))
            {
                Assert.Equal(size, Math.Max(variant.Width, variant.Height));
                // Compares aspect ratios rounded to one decimal place, so 300×200 needs about 1.5.
                Assert.Equal((double)width / height, (double)variant.Width / variant.Height, 1);
                if (link.Contains("_gray"))
                {
                    AssertGray(variant);
                }
            }
        }
    }

    [Fact]
    public void FormOffersFileOrUrlGrayscaleCommentsAndUpload()
    {
        string form = client.GetStringAsync("Landing.aspx").Result;
        foreach (string control in new[] { "type=\"file\"", "value=\"FileOrUrlUrl\"", "id=\"UrlToProcess\"", "id=\"CreateGrayscale\"", "<textarea", "value=\"Upload\"" })
        {
            Assert.Contains(control, form);
        }
    }

    [Fact]
    public void UploadGivesSixVariantsAndAResultsPageWithTheComment()
    {
        // The ampersand checks that the results page HTML-encodes the comment.
        string status = Post("wide.png", Png(300, 200), comment: "Tom & Jerry");
        List<string> links = Links(status, "");
        AssertVariants(links, "wide.png", 300, 200, false);

        string results = Regex.Match(status, "href=\"(results/[a-z0-9]+-results.html)\"").Groups[1].Value;
        string page = client.GetStringAsync(results).Result;
        Assert.Contains("<p>Tom &amp; Jerry</p>", page);
        Assert.Equal(links, Links(page, "../"));
        string stylesheet = Regex.Match(page, "href=\"../(css/[^\"]+)\"").Groups[1].Value;
        Assert.True(client.GetAsync(stylesheet).Result.IsSuccessStatusCode);
    }

    [Fact]
    public void GrayscaleAddsGrayVariantsOfTheSameSizes()
    {
        AssertVariants(Links(Post("tall.jpg", Png(150, 600), grayscale: true), ""), "tall.jpg", 150, 600, true);
    }

    [Fact]
    public void UrlOfAPublicImageGivesItsVariants()
    {
        // The listener binds to a non-loopback IPv4 address, because the site refuses the loopback
        // URL tried below.
        IPAddress address = NetworkInterface.GetAllNetworkInterfaces().SelectMany(card => card.GetIPProperties().UnicastAddresses).Select(unicast => unicast.Address)
            .First(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
        using (HttpListener listener = new HttpListener())
        {
            listener.Prefixes.Add("http://" + address + ":8092/");
            listener.Start();
            // Answers a single request with a 200×100 PNG.
            listener.GetContextAsync().ContinueWith(request => request.Result.Response.Close(Png(200, 100), false));
            // The test expects variants named after the URL's last segment, not the posted file
            // name.
            AssertVariants(Links(Post("chosen.zip", new byte[0], url: listener.Prefixes.First() + "source.png"), ""), "source.png", 200, 100, false);
        }
        foreach (string url in new[] { client.BaseAddress + "Landing.aspx", "file:///etc/hosts" })
        {
            Assert.Equal("There was a problem accessing the requested URL. Please try again.", Post("", new byte[0], url: url));
        }
    }

    [Fact]
    public void ZipGivesEachImageItsOwnVariants()
    {
        MemoryStream zip = new MemoryStream();
        using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            foreach (KeyValuePair<string, byte[]> image in new Dictionary<string, byte[]> { { "a.png", Png(300, 200) }, { "more/a.png", Png(100, 400) } })
            {
                using (Stream entry = archive.CreateEntry(image.Key).Open())
                {
                    entry.Write(image.Value, 0, image.Value.Length);
                }
            }
        }
        List<string> links = Links(Post("pics.zip", zip.ToArray(), grayscale: true), "");
        // Two images with twelve variants each must give 24 distinct links, even though both
        // entries are named a.png.
        Assert.Equal(24, new HashSet<string>(links).Count);
        // The test expects the root entry's links to sit under a folder named after the zip.
        AssertVariants(links, "pics/a.png", 300, 200, true);
        AssertVariants(links, "more/a.png", 100, 400, true);
    }

    [Fact]
    public void MistakesAreAnsweredByThePagesOwnMessages()
    {
        Assert.Equal("Please choose a file under 4 MB in size to upload.", Post("", new byte[0]));
        // An empty file and a 5 MB file both get the same size message.
        Assert.Equal("Please choose a file under 4 MB in size to upload.", Post("big.png", new byte[5 * 1024 * 1024]));
        Assert.Equal("There was a problem accessing the requested URL. Please try again.", Post("", new byte[0], url: "not a url"));
        // Two bytes that are not an image reach processing, and the status reports its exception.
        Assert.StartsWith("Couldn't process the image. Threw exception: ", Post("text.png", new byte[] { 104, 105 }));
    }
}
