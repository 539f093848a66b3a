/*
 * Code-behind for a page that takes an uploaded image, a .zip of images or an image URL, and
 * writes square-power-of-two resized copies (plus optional grayscale copies) into a per-request
 * folder under "images". Page_Load resolves the "images" and "results" folders, which the click
 * handler then relies on. The click handler saves or downloads the source, expands archives, loops
 * each image through six sizes via BitmapTasks, and collects (nonce, relative file name) pairs.
 * Those pairs feed both the inline status list and a standalone HTML page saved under "results",
 * named after the same nonce.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using SocialImages;
using System.IO;
using System.Net;

public partial class Landing : System.Web.UI.Page
{
    /// <summary>
    /// Placeholder values that Page_Load replaces; ASP.NET runs Page_Load before postback event
    /// handlers, so the click handler sees the mapped paths.
    /// </summary>
    protected DirectoryInfo rootPath = new DirectoryInfo(@"c:\temp\");
    protected DirectoryInfo resultsPath = new DirectoryInfo(@"c:\temp\");

    protected void Page_Load(object sender, EventArgs e)
    {
        rootPath = new DirectoryInfo(Server.MapPath(@"images"));
        UploadTasks.EnsureTargetDirectoryExists(rootPath);

        resultsPath = new DirectoryInfo(Server.MapPath(@"results"));
        UploadTasks.EnsureTargetDirectoryExists(resultsPath);
    }

    /// <summary>
    /// Builds a full standalone HTML document listing each created variant; the caller saves it
    /// into the results folder.
    /// </summary>
    protected string CreateResultsPage(List<KeyValuePair<string, string>> results)
    {
        string resultsHtml = @"<!DOCTYPE html><html xmlns=""http://www.w3.org/1999/xhtml""><head><title>Social Image-anator - Results</title>";

        resultsHtml += @"<link rel=""stylesheet"" href=""../css/social-image-anator.css"" media=""all"" /></head><body>";

        if (Comments.Text != string.Empty)
        {
            resultsHtml += "<p>" + HttpUtility.HtmlEncode(Comments.Text) + "</p>";
        }

        resultsHtml += "<ul><li>Processed " + results.Count + " variants of the image(s) you uploaded:</li>";
        foreach (KeyValuePair<string, string> result in results)
        {
            resultsHtml += "<li><a href=\"../images/" + HttpUtility.HtmlAttributeEncode(result.Key + "/" + result.Value) + "\">" + HttpUtility.HtmlEncode(result.Value.ToLower()) + "</a></li>";
        }
        resultsHtml += "</ul></body></html>";

        return resultsHtml;
    }

    /// <summary>
    /// Each request works in its own folder named by a fresh nonce, which also names the results
    /// page, so the nonce ties the stored images to their results page.
    /// </summary>
    protected void UploadSelectedFile_Click(object sender, EventArgs e)
    {
        if (SelectFileToUpload.HasFile)
        {
            Status.Text = "Uploading and process the requested file...";
        }
        else
        {
            Status.Text = "Please select a file to upload. Either an image or .zip of images";
        }

        // 4 × 1024 × 1024 = 4,194,304 bytes; the check below uses "<", so a file of exactly that
        // size is refused, and the message divides back to show "4".
        int maxSizeInBytes = 1024 * 1024 * 4;
        string message = "";
        List<KeyValuePair<string, string>> createdFiles = new List<KeyValuePair<string, string>>();
        string nonce = UploadTasks.GenerateNonce(16);

        bool success = false;

        // EnsureTargetDirectoryExists returns the directory's full name when it succeeds; the code
        // treats any other return value as error text and shows it.
        if (UploadTasks.EnsureTargetDirectoryExists(rootPath) != rootPath.FullName)
        {
            message = "The server isn't ready to process your request. " +
                "Please try again later. Root path is unavailable. " +
                "Generated error: " + UploadTasks.EnsureTargetDirectoryExists(rootPath);
        }
        else
        {
            success = true;
        }

        DirectoryInfo targetDir = new DirectoryInfo(Path.Combine(rootPath.FullName, nonce));
        if (UploadTasks.EnsureTargetDirectoryExists(targetDir) != targetDir.FullName)
        {
            message = "The server isn't ready to process your request. " +
                "Please try again later. " + targetDir.FullName + " is unavailable. " +
                "Generated error: " + UploadTasks.EnsureTargetDirectoryExists(targetDir);
        }
        else
        {
            success = true;
        }

        FileInfo originalFilePath = null;
        if (success)
        {
            if (FileOrUrlFile.Checked)
            {
                // HasFile is rechecked here, so an empty file input lands in the size message
                // branch.
                if (SelectFileToUpload.HasFile && SelectFileToUpload.PostedFile.ContentLength < maxSizeInBytes)
                {
                    originalFilePath = new FileInfo(Path.Combine(targetDir.FullName, SelectFileToUpload.FileName));

                    try
                    {
                        SelectFileToUpload.SaveAs(originalFilePath.FullName);
                    }
                    catch (HttpException)
                    {
                        message += "Couldn't upload the file [" + HttpUtility.HtmlEncode(SelectFileToUpload.FileName) + "]. " +
                            "There was a problem in transit.<br />";
                        success = false;
                    }
                }
                else
                {
                    message = "Please choose a file under " + (maxSizeInBytes / 1024 / 1024) +
                        " MB in size to upload.";
                    success = false;
                }
            }
            else
            {
                WebClient client = new WebClient();
                Uri requestedUri = null;
                try
                {
                    requestedUri = new Uri(UrlToProcess.Text);
                }
                catch (Exception)
                {
                    message = "Please enter a valid URL to process.";
                    success = false;
                }

                try
                {
                    originalFilePath = new FileInfo(Path.Combine(targetDir.FullName, requestedUri.Segments[requestedUri.Segments.Length - 1]));
                    // Called before DownloadFile, so if it throws, the catch below runs and
                    // nothing is downloaded.
                    UploadTasks.EnsurePublicHttpUrl(requestedUri);
                    client.DownloadFile(requestedUri.ToString(), originalFilePath.FullName);
                }
                catch (Exception)
                {
                    message = "There was a problem accessing the requested URL. Please try again.";
                    success = false;
                }
            }
        }

        if (success && originalFilePath != null)
        {
            List<FileInfo> possibleImages = new List<FileInfo>();
            // Only uploaded files are checked for ".zip"; the archive is expanded into a subfolder
            // named after the upload with ".zip" removed, and Decompress supplies the files to
            // process.
            if (FileOrUrlFile.Checked && SelectFileToUpload.PostedFile.FileName.EndsWith(".zip"))
            {
                DirectoryInfo subFolder = new DirectoryInfo(Path.Combine(targetDir.FullName, SelectFileToUpload.FileName.Replace(".zip", "")));
                if (UploadTasks.EnsureTargetDirectoryExists(subFolder) == subFolder.FullName)
                {
                    possibleImages = UploadTasks.Decompress(originalFilePath, subFolder);
                }
            }
            else
            {
                possibleImages.Add(originalFilePath);
            }

            foreach (FileInfo file in possibleImages)
            {
                // Strips the target folder and its separator to get the path relative to the nonce
                // folder, e.g. "photo.jpg" or "pics\a.png" for an archive entry.
                string nameInUpload = file.FullName.Substring(targetDir.FullName.Length + 1);
                try
                {
                    // Opening a non-image file as a Bitmap throws, which the outer catch turns
                    // into a message line, so stray files in an archive don't stop the loop.
                    System.Drawing.Bitmap original = new System.Drawing.Bitmap(file.FullName);

                    // Exponents 6 to 11 give sizes 64, 128, 256, 512, 1024 and 2048.
                    for (int exponent = 6; exponent < 12; exponent++)
                    {
                        int size = Convert.ToInt32(Math.Pow(2, exponent));
                        try
                        {
                            // The integer size formats with five zero-padded digits and no
                            // decimals, so 64 on "photo.jpg" yields "photo.jpg00064.jpg".
                            string thumbnailFileName = nameInUpload + size.ToString("00000.##") + file.Extension;
                            FileInfo outputFile = new FileInfo(Path.Combine(targetDir.FullName, thumbnailFileName));
                            using (System.Drawing.Bitmap thumbnail = BitmapTasks.ToSize(size, true, original))
                            {
                                thumbnail.Save(outputFile.FullName);
                                createdFiles.Add(new KeyValuePair<string, string>(nonce, thumbnailFileName));

                                if (CreateGrayscale.Checked)
                                {
                                    string fileGrayName = nameInUpload + size.ToString("00000.##") + "_gray" + file.Extension;
                                    outputFile = new FileInfo(Path.Combine(targetDir.FullName, fileGrayName));
                                    // The grayscale copy is made from the resized thumbnail, so it
                                    // matches that size; it is disposed before the thumbnail's
                                    // using block ends.
                                    using (System.Drawing.Bitmap grayscaleVersion = BitmapTasks.ToGrayscaleSafe(thumbnail))
                                    {
                                        grayscaleVersion.Save(outputFile.FullName);
                                        createdFiles.Add(new KeyValuePair<string, string>(nonce, fileGrayName));
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            message += "Couldn't process the image at size " + size + " Threw exception: " + HttpUtility.HtmlEncode(ex.Message) + "<br/>";
                        }
                    }

                    original.Dispose();

                    // createdFiles is shared across all source images, so this count is
                    // cumulative, not per image.
                    message += "Processed " + createdFiles.Count + " new images<br />";
                }
                catch (Exception e1)
                {
                    message += "Couldn't process the image. Threw exception: " + HttpUtility.HtmlEncode(e1.Message) + "<br/>";
                }
            }
        }

        // Once any variant exists, the accumulated message is replaced by the link list, so
        // earlier per-size error lines are not shown.
        if (createdFiles.Count > 0)
        {
            message = "<ul>";
            message += "<li>Processed " + createdFiles.Count + " variants of the image(s) you uploaded:";
            foreach (KeyValuePair<string, string> result in createdFiles)
            {
                // These links are relative to this page, so they use "images/" without the "../"
                // used in the results page.
                message += "<li><a href=\"images/" + HttpUtility.HtmlAttributeEncode(result.Key + "/" + result.Value) + "\">" + HttpUtility.HtmlEncode(result.Value.ToLower()) + "</a></li>";
            }
            message += "</ul>";
            message += "<p>Results will continue to be available at <a href=\"results/" + nonce + "-results.html\">results/" + nonce + "-results.html</a></p>";

            string finalHtml = CreateResultsPage(createdFiles);

            // The finally closes the writer even if WriteLine throws, while the exception itself
            // still propagates.
            StreamWriter writer = null;
            try
            {
                writer = new StreamWriter(Path.Combine(resultsPath.FullName, nonce + "-results.html"));
                writer.WriteLine(finalHtml);
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                }
            }

            // Cleared only after CreateResultsPage has copied the comment text into the saved
            // page.
            Comments.Text = string.Empty;
        }

        Status.Text = message;
    }
}
