using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using DalreMex.Modeling;
using GarroLix.Tools;
using Newtonsoft.Json;
using TorviLio;

namespace DalreMex
{
    /// <summary>Values of UndoCloudRevision.SeqMode other than the sequencing-protocol actions (MainWindow.ActionSec).</summary>
    public static class SeqMode
    {
        public const int none = 0;
    }

    public static class UndoActionTypes
    {
        public const int UndoTypeCheckPoint = SeqMode.none;
    }

    // Undo steps of the scene alone (an aligner split, a tooth dragged, a revision opened): like SeqMode.none, they undo
    // no sequencing protocol (MainWindow.undoSequencingProtocol takes every other value for one).
    public static class ActionType
    {
        public const int UpperSplitToothAligner = SeqMode.none, LowerSplitToothAligner = SeqMode.none;
    }

    public static class AddUndoActionTypesEnum
    {
        public const int Add = SeqMode.none;
    }

    public static class ModelingSeqMode
    {
        public const int EVERYTHING_CHANGED = SeqMode.none;
    }

    public partial class MainViewModel
    {
        /// <summary>The case's setups by name ("Setup N"), as loaded from and saved to the CloudRevisions record.</summary>
        public IDictionary<string, CloudRevision> CloudRevisions { get; set; }

        /// <summary>Saved property trees of earlier model versions, keyed by revision; GalronexVisual3D looks its version up here.</summary>
        public IDictionary<string, List<DynamicProperty.DataProperty>> Revisions { get; } = new Dictionary<string, List<DynamicProperty.DataProperty>>();

        private string CrashFilePath => Path.Combine(Path.GetTempPath(), "AViewer", "Crash", CaseID + ".rev");

        /// <summary>
        /// The scene as a revision of setupName (the current setup when null): every cloud-saveable visual's item.
        /// </summary>
        public CloudRevision GetCurrentRevision(string setupName, bool save = false, bool block = false)
        {
            var name = setupName ?? CurrentSetup ?? GetNewSetupName();
            CloudRevision stored = null;
            CloudRevisions?.TryGetValue(name, out stored);
            List<CloudItemRevision> items = null;
            Action collect = () => items = AllVisuals.OfType<ICloudSaveable>().Concat(AllVisuals2.OfType<ICloudSaveable>())
                .Select(p => p.GetCloudRevision()).Where(p => p != null).ToList();
            // Visuals belong to the UI thread; a call from elsewhere waits for it (on it, Invoke runs at once).
            mainWindow.Dispatcher.Invoke(collect);
            return new CloudRevision
            {
                SetupName = name,
                UserName = save ? App.UserId : stored?.UserName ?? App.UserId,
                SavedDate = stored?.SavedDate ?? DateTime.UtcNow,
                UpdatedDate = save ? DateTime.UtcNow : stored?.UpdatedDate ?? DateTime.UtcNow,
                CloudItemRevisions = items,
                CaseType = stored?.CaseType ?? (mainWindow.Aligner || !HasBrackets() ? "Aligner" : "IDB"),
                Alias = stored?.Alias,
                IsSetupPrep = stored?.IsSetupPrep ?? false,
                Active = true,
                Version = stored?.Version,
                RevisionNumber = stored?.RevisionNumber ?? 0,
                Notes = stored?.Notes
            };
        }

        public IDictionary<string, CloudRevision> GetRevisions() => CloudRevisions ?? new Dictionary<string, CloudRevision>();

        /// <summary>
        /// Stores all setups as the case's CloudRevisions record of the BigData API (read back through
        /// FindLastActiveRevision), with the setup on screen when the case has no record of it yet (a new 3Shape
        /// import). Returns false when the post fails.
        /// </summary>
        public async Task<bool> SaveRevisions(bool showSuccessMessage)
        {
            CloudRevisions = GetRevisions();
            var setupName = CurrentSetup ?? GetNewSetupName();
            if (!CloudRevisions.ContainsKey(setupName))
                CloudRevisions[setupName] = GetCurrentRevision(setupName, true);
            var packet = new DynamicObject<IDictionary<string, CloudRevision>>
            {
                tablename = "CloudRevisions",
                uniqueid = mainWindow.caseid.ToString(),
                data = CloudRevisions
            };
            try
            {
                using (var client = new GarroTor.GalronexApiHttpClient(Properties.Settings.Default.GalronexApiBaseAddress))
                {
                    var content = new StringContent(JsonConvert.SerializeObject(packet), Encoding.Unicode, "application/json");
                    var result = await client.PostAsync("/api/BigData/DynamicBigData", content);
                    result.EnsureSuccessStatusCode();
                }
                DeleteCrashFile();
                // The saved sign is shown; SavedBorderTimer hides it after 4 s.
                mainWindow.SavedBorder.Visibility = Visibility.Visible;
                SavedBorderTimer.Start();
                if (showSuccessMessage && !mainWindow.AutomaticProces)
                    MessageBox.Show("Finished Saving");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogException("MainViewModel => SaveRevisions", ex);
                if (!mainWindow.AutomaticProces)
                    MessageBox.Show(ex.Message);
                return false;
            }
        }

        /// <summary>Shows setupName as the selected version: slider ticks from the setup numbers, value on this one.</summary>
        public void UpdateRevisionsUI(string setupName)
        {
            if (CloudRevisions == null || setupName == null || !CloudRevisions.ContainsKey(setupName))
                return;
            CurrentSetup = setupName;
            var numbers = CloudRevisions.Keys.Select(k => k.Split(' ')).Where(k => k.Length > 1 && int.TryParse(k[1], out _))
                .Select(k => double.Parse(k[1])).OrderBy(p => p).ToList();
            if (numbers.Count > 0)
            {
                mainWindow.VersionSlider.Ticks = new System.Windows.Media.DoubleCollection(numbers);
                mainWindow.VersionSlider.Minimum = numbers.First();
                mainWindow.VersionSlider.Maximum = numbers.Last();
                if (int.TryParse(setupName.Split(' ').Last(), out var n))
                {
                    mainWindow.VersionSlider.Value = n;
                    mainWindow.CurrVersion = n;
                }
                mainWindow.VersionSlider.Visibility = numbers.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            }
            var rev = CloudRevisions[setupName];
            mainWindow.SelectedVersionTB.Text = $"Setup: {rev.Alias ?? rev.SetupName}\n" + $"User: {rev.UserName}\n"
                                                + $"Date: {rev.SavedDate.ToLocalTime()}";
        }

        /// <summary>Records the scene as a new undo step; a step after the active one (a redo branch) is dropped.</summary>
        public void AddUndoAction(int seqMode)
        {
            if (ModelingRevisions == null)
                ModelingRevisions = new LinkedList<UndoCloudRevision>();
            var active = ModelingRevisions.FirstOrDefault(p => p.Active);
            if (active != null)
            {
                var node = ModelingRevisions.Find(active);
                while (node.Next != null)
                    ModelingRevisions.Remove(node.Next);
                active.Active = false;
            }
            ModelingRevisions.AddLast(new UndoCloudRevision { Active = true, SeqMode = seqMode, CloudRevision = GetCurrentRevision(null) });
        }

        public void AddUndoAction(MainWindow.ActionSec action) => AddUndoAction((int)action);

        /// <summary>Restores the setups written by SaveRevisionsToDisk after a crash; true when there were any.</summary>
        public bool LoadRevisionsFromCrash()
        {
            if (!File.Exists(CrashFilePath))
                return false;
            var revisions = JsonConvert.DeserializeObject<Dictionary<string, CloudRevision>>(File.ReadAllText(CrashFilePath));
            if (revisions == null || revisions.Count == 0)
                return false;
            CloudRevisions = revisions;
            OpenRevision(CurrentSetup != null && revisions.ContainsKey(CurrentSetup) ? CurrentSetup : null);
            return true;
        }

        public void DeleteCrashFile()
        {
            if (File.Exists(CrashFilePath))
                File.Delete(CrashFilePath);
        }

        /// <summary>
        /// The case files to show: those of the current section whose arch is not fully transparent, bases and brackets only
        /// while shown, and of bases, teeth and brackets only the version ModelStatus selected for their arch.
        /// </summary>
        public List<TheModel> FilterVisibleModels()
        {
            if (ModelStatus == null || FileList == null)
                return new List<TheModel>();
            var v = ModelStatus.Version;
            return FileList.Models.Where(p => p.Section == ModelStatus.Section
                                              && (p.Arch != Arches.Upper || UpperOpacity > 0)
                                              && (p.Arch != Arches.Lower || LowerOpacity > 0)
                                              && (p.ModelType != ModelTypes.Base || ModelStatus.ShowBase)
                                              && (p.ModelType != ModelTypes.Bracket || ModelStatus.ShowBrackets)
                                              && (v == null || p.Version == SelectedVersionOf(v, p))).ToList();
        }

        private static int SelectedVersionOf(ModelStatus.Versions v, TheModel model)
        {
            var upper = model.Arch == Arches.Upper;
            switch (model.ModelType)
            {
                case ModelTypes.Base: return upper ? v.UpperBase : v.LowerBase;
                case ModelTypes.Tooth: return upper ? v.UpperTooth : v.LowerTooth;
                case ModelTypes.Bracket: return upper ? v.UpperBrackets : v.LowerBrackets;
                default: return model.Version;
            }
        }

        /// <summary>Base64 of a 4-byte length followed by a gzip stream, as the revision records store CloudItemRevisions.</summary>
        public static string Decompress(string compressedText)
        {
            if (string.IsNullOrEmpty(compressedText))
                return "";
            var gZipBuffer = Convert.FromBase64String(compressedText);
            var dataLength = BitConverter.ToInt32(gZipBuffer, 0);
            using (var memoryStream = new MemoryStream(gZipBuffer, 4, gZipBuffer.Length - 4))
            using (var gZipStream = new GZipStream(memoryStream, CompressionMode.Decompress))
            {
                var buffer = new byte[dataLength];
                var read = 0;
                while (read < dataLength)
                {
                    var n = gZipStream.Read(buffer, read, dataLength - read);
                    if (n == 0) break;
                    read += n;
                }
                return Encoding.UTF8.GetString(buffer, 0, read);
            }
        }

        /// <summary>A gzip-compressed profile file, read to its text.</summary>
        public static string Decompress(Stream stream)
        {
            using (stream)
            using (var gZipStream = new GZipStream(stream, CompressionMode.Decompress))
            using (var reader = new StreamReader(gZipStream, Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }

    public partial class MainWindow
    {
        /// <summary>Sequencing-protocol undo steps (UndoCloudRevision.SeqMode); teeth mode before movement mode.</summary>
        public enum ActionSec
        {
            ApplyProtocolUpperTeeth = 1,
            ApplyProtocolLowerTeeth = 2,
            ApplyProtocolUpperMov = 3,
            ApplyProtocolLowerMov = 4
        }
    }
}
