using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class ExampleTests
{
    /// <summary>
    /// Runs the README's example on its sample image, as the README's start command does.
    /// </summary>
    [Fact]
    public void TheExamplePrintsItsVersionAndTheSampleImagesListing()
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "App.sln"))) root = Path.GetDirectoryName(root);
        ProcessStartInfo start = new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\"", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FatxExample.exe"), Path.Combine(root, "examples", "FatxExample", "sample.img")))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        using (Process example = Process.Start(start))
        {
            string[] lines = example.StandardOutput.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            example.WaitForExit();
            Assert.Equal(0, example.ExitCode);
            Assert.Equal("FatxExample, v1.0.0.0, Sample, 2026.12.14.09, " + (Environment.Is64BitProcess ? "64 bit (x64)" : "32 bit (x86)"), lines[0]);
            Assert.Equal("Built December 14, 2026 - 09 AM", lines[1]);
            Assert.Equal("sample.img: Partition File - 64 KB", lines[2]);
            Assert.Equal("Data Partition: 36 KB free of 56 KB (64.3% free), FATX16", lines[3]);
            Assert.Equal(@"  <DIR>             2026-12-14 09:30  Data Partition:\Saves", lines[4]);
            Assert.Equal(@"                 93 2026-12-14 09:30  Data Partition:\readme.txt", lines[5]);
        }
    }
}
