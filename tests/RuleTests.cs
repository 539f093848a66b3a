/*
 * Unit tests for BitmapTasks and UploadTasks that run without the web site. They borrow
 * SiteTests.Gradient and SiteTests.AssertGray, and they delete the temporary folders they create.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using SocialImages;
using Xunit;

public class RuleTests
{
    [Fact]
    public void ToGrayscaleSafeMakesEveryPixelGray()
    {
        using (Bitmap source = SiteTests.Gradient(40, 30))
        using (Bitmap gray = BitmapTasks.ToGrayscaleSafe(source))
        {
            Assert.Equal(source.Size, gray.Size);
            SiteTests.AssertGray(gray);
            // The gradient's opposite corners differ in color, so different grays there show the
            // output is not a single flat shade.
            Assert.NotEqual(gray.GetPixel(0, 0), gray.GetPixel(39, 29));
        }
    }

    [Fact]
    public void GenerateNonceGivesDistinctFileSafeValues()
    {
        string nonce = UploadTasks.GenerateNonce(16);
        Assert.Matches("^[a-z0-9]{16}$", nonce);
        // Two independent 16-character draws should almost never coincide.
        Assert.NotEqual(nonce, UploadTasks.GenerateNonce(16));
    }

    [Fact]
    public void DecompressReturnsTheExtractedFilesNotFolders()
    {
        DirectoryInfo work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), UploadTasks.GenerateNonce(8)));
        string zip = Path.Combine(work.FullName, "pics.zip");
        using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            archive.CreateEntry("a.png");
            // The explicit folder entry checks that directories are not reported among the files.
            archive.CreateEntry("inner/");
            archive.CreateEntry("inner/b.png");
        }
        DirectoryInfo target = work.CreateSubdirectory("pics");

        List<FileInfo> files = UploadTasks.Decompress(new FileInfo(zip), target);

        Assert.Equal(new[] { "a.png", "b.png" }, files.ConvertAll(f => f.Name).ToArray());
        Assert.True(files.TrueForAll(f => f.Exists));
        work.Delete(true);
    }

    [Fact]
    public void EnsureTargetDirectoryExistsCreatesTheFolderOrSaysWhyNot()
    {
        DirectoryInfo folder = new DirectoryInfo(Path.Combine(Path.GetTempPath(), UploadTasks.GenerateNonce(8)));
        Assert.Equal(folder.FullName, UploadTasks.EnsureTargetDirectoryExists(folder));
        Assert.True(Directory.Exists(folder.FullName));

        string file = Path.Combine(folder.FullName, "file");
        File.WriteAllText(file, "");
        // A folder cannot be created beneath a regular file, so this path forces the branch that
        // returns a message.
        DirectoryInfo underFile = new DirectoryInfo(Path.Combine(file, "sub"));
        string message = UploadTasks.EnsureTargetDirectoryExists(underFile);
        Assert.NotEqual(underFile.FullName, message);
        Assert.NotEmpty(message);
        folder.Delete(true);
    }
}
