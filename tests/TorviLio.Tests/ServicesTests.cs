/*
 * Exercises the daily log with its level filter and pruning, protected-string round trips, and the
 * JSON form of QueueData.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using TorviLio;
using Xunit;

public class ServicesTests
{
    [Fact]
    public void DailyLogWritesFiltersAndPrunesOldFiles()
    {
        // The log is a single shared instance, so its level is set back to DEBUG before the test
        // ends.
        var log = GalronexLog.Instance;
        var dir = log.GetLogsPath();
        var today = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd") + "_log.txt");
        log.Log("first");
        log.CleanCurrentLog();
        Assert.False(File.Exists(today));

        var old = Path.Combine(dir, "19990101_log.txt");
        File.WriteAllText(old, "old");
        // Both timestamps are set 20 days back so the file reads as old by either one.
        File.SetCreationTime(old, DateTime.Now.AddDays(-20));
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-20));

        log.SetLogLevel(LoggingLevel.WARNING);
        log.Log("dropped", LoggingLevel.DEBUG);
        Assert.False(File.Exists(today));
        // INFO still passes at WARNING, and this write also prunes the old file.
        log.Log("kept", LoggingLevel.INFO);
        log.SetLogLevel(LoggingLevel.DEBUG);

        Assert.Contains("[INFO] kept", File.ReadAllText(today));
        Assert.False(File.Exists(old));
    }

    [Fact]
    public void ProtectedStringRoundTripsAndBadDataGivesEmpty()
    {
        var encrypted = "s3cret pass".ToSecureString().EncryptString();
        Assert.NotEqual("s3cret pass", encrypted);
        Assert.Equal("s3cret pass", encrypted.DecryptString().ToInsecureString());
        // Bad Base64 gives an empty result rather than an exception, and null stays null.
        Assert.Equal(0, "not base64!".DecryptString().Length);
        Assert.Null(((string)null).DecryptString());
    }

    [Fact]
    public void QueueMessageCarriesAPatientNameWithoutApostrophes()
    {
        var json = JsonConvert.SerializeObject(new QueueData { CaseNumber = 2012345, PatientName = "O'Neil" });
        var back = JsonConvert.DeserializeObject<QueueData>(json);
        // The round trip through Json.NET brings the apostrophe back as an underscore.
        Assert.Equal("O_Neil", back.PatientName);
        Assert.Equal(2012345, back.CaseNumber);
    }
}
