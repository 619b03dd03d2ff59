using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Ionic.Zip;
using Microsoft.WindowsAzure.Storage;
using Newtonsoft.Json.Linq;
using TorviLio;
using Xunit;

// The calls below write the shared daily log that ServicesTests clears and checks, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// TorviLio's calls against the local servers that .ci/run starts (README, "Local servers"): the backend stand-in
// with its seed data (BACKEND_API_URL, default http://127.0.0.1:5080) and Azurite (STORAGE_CONNECTION_STRING,
// default the development storage account on 127.0.0.1).
public class HostsTests
{
    private static readonly string Api = (Environment.GetEnvironmentVariable("BACKEND_API_URL") ?? "http://127.0.0.1:5080").TrimEnd('/');
    private static readonly string Storage = Environment.GetEnvironmentVariable("STORAGE_CONNECTION_STRING") ?? "UseDevelopmentStorage=true";

    private static ValritixApiRequest Request(int caseId, string storeStatus, string queueMessagesUrl = null) => new ValritixApiRequest
    {
        QueueMessagesUrl = queueMessagesUrl ?? Api + "/",
        ApiRootURL = Api,
        ValritixApiUrl = Api,
        ValritixStoreStatus = storeStatus,
        CaseId = caseId
    };

    /// <summary>The order as the server now holds it.</summary>
    private static JToken Order(int orderPublicId)
    {
        using (var client = new WebClient())
            return JObject.Parse(client.DownloadString(Api + "/state"))["Orders"].First(o => (int)o["OrderPublicId"] == orderPublicId);
    }

    [Fact]
    public async Task StoreStatusReachesThePartnerForAPatientOfItsPortal()
    {
        // Seeded: order 12345 (case 2012345), patient reference VX-1001 at valritixusa.
        var status = "Shipped" + DateTime.Now.Ticks;
        Assert.True(await new ApiNotifier().NotifyValriTixApi(Request(2012345, status)));
        Assert.Equal(status, (string)Order(12345)["StoreStatus"]);
        Assert.Equal("2012345", (string)Order(12345)["StoreCaseId"]);

        // A "Started" status goes out without the case id.
        Assert.True(await new ApiNotifier().NotifyValriTixApi(Request(2012345, "Started")));
        Assert.Equal("Started", (string)Order(12345)["StoreStatus"]);
        Assert.Equal("", (string)Order(12345)["StoreCaseId"]);
    }

    [Fact]
    public async Task FailedStepsEndTheNotificationWithFalse()
    {
        var notifier = new ApiNotifier();
        // Unknown case: the patient lookup answers 404.
        Assert.False(await notifier.NotifyValriTixApi(Request(2099999, "Shipped")));
        // Order 12346's patient came through another portal: the portal check answers false.
        Assert.False(await notifier.NotifyValriTixApi(Request(2012346, "Shipped")));
        Assert.Null((string)Order(12346)["StoreStatus"]);
        // Nothing listens there: the connection is refused.
        Assert.False(await notifier.NotifyValriTixApi(Request(2012345, "Shipped", "http://127.0.0.1:1/")));
    }

    [Fact]
    public async Task CaseFolderIsDownloadedAndItsZipsUnpacked()
    {
        var caseId = 20900000 + new Random().Next(99999);
        var container = CloudStorageAccount.Parse(Storage).CreateCloudBlobClient().GetContainerReference(caseId.ToString());
        await container.CreateAsync();
        try
        {
            var stl = OneTriangleStl();
            var zip = new MemoryStream();
            using (var archive = new ZipFile())
            {
                archive.AddEntry("upper.stl", stl);
                archive.Save(zip);
            }
            await container.GetBlockBlobReference("3Shape/upper.zip").UploadFromByteArrayAsync(zip.ToArray(), 0, (int)zip.Length);
            await container.GetBlockBlobReference("3Shape/order.txt").UploadTextAsync("order 12345");
            await container.GetBlockBlobReference("viewer/other.txt").UploadTextAsync("outside the folder");

            var helper = new AzureCloudHelper(Storage);
            Assert.True(await helper.DownloadFromContainerFolder(caseId, "3Shape"));

            var dir = helper.DownloadedPath;
            Assert.Equal(Path.Combine(Path.GetTempPath(), "AViewer", caseId.ToString(), "3Shape"), dir);
            Assert.Equal(new[] { "order.txt", "upper.stl" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(stl, File.ReadAllBytes(Path.Combine(dir, "upper.stl")));
            Assert.Equal("order 12345", File.ReadAllText(Path.Combine(dir, "order.txt")));
        }
        finally
        {
            await container.DeleteIfExistsAsync();
        }
    }

    [Fact]
    public async Task MissingContainerEndsInTheStorageError()
    {
        var caseId = 20800000 + new Random().Next(99999);
        var helper = new AzureCloudHelper(Storage);
        var error = await Assert.ThrowsAsync<StorageException>(() => helper.DownloadFromContainerFolder(caseId, "3Shape"));
        Assert.Equal(404, error.RequestInformation.HttpStatusCode);
        Assert.Empty(Directory.GetFiles(helper.DownloadedPath));
    }

    /// <summary>A binary STL holding one triangle.</summary>
    private static byte[] OneTriangleStl()
    {
        var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
        {
            writer.Write(new byte[80]);
            writer.Write(1u);
            foreach (var f in new float[] { 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0 }) writer.Write(f);
            writer.Write((ushort)0);
        }
        return stream.ToArray();
    }
}
