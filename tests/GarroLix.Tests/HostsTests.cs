/*
 * Runs two round trips against local servers. The first seeds a random case's blob container with
 * a zipped case, then checks that AzureHelpers lists it, downloads it and unpacks its entry beside
 * an MD5 file. The second posts a revisions row to the backend and checks that ApiHelper loads it.
 * Random case ids keep repeated runs from meeting earlier data. Each test also probes the next id,
 * which nothing seeds, to reach the failure path.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using GarroLix.Tools;
using Ionic.Zip;
using Microsoft.WindowsAzure.Storage;
using SyviNor.Models.ApiTools;
using TorviLio;
using Xunit;

// GarroLix's calls against the local servers that .ci/run starts: the backend stand-in (App.config points the
// clients at it) and Azurite (STORAGE_CONNECTION_STRING, default the development account on 127.0.0.1).
public class HostsTests
{
    /// <summary>
    /// With the variable unset, the development-storage shorthand is parsed instead, which
    /// CloudStorageAccount maps to the emulator's default account.
    /// </summary>
    private static readonly string Storage = Environment.GetEnvironmentVariable("STORAGE_CONNECTION_STRING") ?? "UseDevelopmentStorage=true";

    [Fact]
    public void CaseFilesAreListedDownloadedAndUnpacked()
    {
        // Next(900000) yields 0 to 899999, so ids run from 2000000 to 2899999; the container is
        // named by the id's decimal text.
        var caseId = 2000000 + new Random().Next(900000);
        var zip = new MemoryStream();
        // The single entry has no extension; after download it is expected to be written as "1 A U
        // 0.ver1.arc".
        using (var z = new ZipFile()) { z.AddEntry("1 A U 0", "case data"); z.Save(zip); }
        var container = CloudStorageAccount.Parse(Storage).CreateCloudBlobClient().GetContainerReference(caseId.ToString());
        container.CreateIfNotExists();
        container.GetBlockBlobReference("Case.zip").UploadFromByteArray(zip.ToArray(), 0, (int)zip.Length);

        var helper = new AzureHelpers(caseId);
        var listed = helper.GetCloudFiles(Regions.America).Result;
        Assert.Equal("Case.zip", listed.Single().Name);

        helper.DownloadFilesFromCloud();
        var arc = Path.Combine(helper.DownloadDirectory, "1 A U 0.ver1.arc");
        Assert.Equal("case data", File.ReadAllText(arc));
        // The companion MD5 file must hold the listed blob's MD5 bytes read as ASCII text.
        Assert.Equal(Encoding.ASCII.GetString(listed[0].MD5), File.ReadAllText(Path.Combine(helper.DownloadDirectory, "1 A U 0.ver1.MD5")));
        Assert.False(File.Exists(Path.Combine(helper.DownloadDirectory, "Case.zipTemp")));

        // A case with no container: the listing fails and the code's own path returns null.
        Assert.Null(new AzureHelpers(caseId + 1).GetCloudFiles(Regions.America).Result);
    }

    [Fact]
    public void RevisionsComeFromTheCasesDynamicData()
    {
        var caseId = 3000000 + new Random().Next(900000);
        var row = "{\"tablename\":\"CloudRevisions\",\"uniqueid\":\"" + caseId + "\",\"data\":{\"Setup 1\":{\"SetupName\":\"Setup 1\",\"UserName\":\"labtech\",\"Version\":\"2\",\"CloudItemRevisions\":[{\"ObjectID\":\"WireUpper\",\"Revision\":{}}]}}}";
        using (var client = new GalronexApiHttpClient())
            client.PostAsync("api/BigData/DynamicBigData", new StringContent(row, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();

        var api = new ApiHelper();
        Assert.True(api.LoadRevisionsAsync(caseId).Result);
        Assert.Equal("labtech", api.CloudRevisions["Setup 1"].UserName);
        Assert.Equal("WireUpper", api.CloudRevisions["Setup 1"].CloudItemRevisions.Single().ObjectID);

        // An unknown case: the server answers 404 and the revisions stay as they were.
        Assert.False(api.LoadRevisionsAsync(caseId + 1).Result);
        Assert.Equal("labtech", api.CloudRevisions["Setup 1"].UserName);
    }
}
