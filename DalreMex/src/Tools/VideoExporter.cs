using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using TorviLio;

namespace DalreMex.Tools
{
    /// <summary>
    /// The treatment video of the "exportvideo" batch job: one frame of the main viewport per stage, front view,
    /// in %TEMP%\AViewer\&lt;case&gt;\FrameExport, then the frames joined into Treatment.gif (WPF's GIF encoder)
    /// in the case folder.
    /// </summary>
    public class VideoExporter
    {
        private readonly MainWindow _mainWindow;
        private readonly GalronexLog _logger = GalronexLog.Instance;

        public bool CloseWhenFinished { get; set; } = true;

        public VideoExporter(MainWindow mainWindow)
        {
            _mainWindow = mainWindow;
        }

        private string CaseFolder => _mainWindow.MainViewModel.CaseFolder;
        private string FramesFolder => Path.Combine(CaseFolder, "FrameExport");

        public void CreateFrames()
        {
            Directory.CreateDirectory(FramesFolder);
            foreach (var old in Directory.GetFiles(FramesFolder, "*.png"))
                File.Delete(old);

            // A case with aligners opens view-only, where the visuals follow the view-only slider: one frame per aligner.
            var viewOnly = _mainWindow.ViewOnlySectionsSlider.Visibility == Visibility.Visible;
            var stages = viewOnly
                ? Enumerable.Range(0, (int)_mainWindow.ViewOnlySectionsSlider.Maximum + 1).ToList()
                : _mainWindow.SectionsSlider.Ticks.Select(t => (int)t).Distinct().OrderBy(t => t).ToList();
            _mainWindow.FrontView(_mainWindow.ViewPort1, 0);
            // FrontView's zoom animates the camera for 600 ms and holds its old direction meanwhile, so the first frame
            // waits until the camera has reached the front view.
            PumpFor(700);
            var index = 0;
            foreach (var stage in stages)
            {
                // Moves as playback does, so each frame shows its stage's gums.
                if (viewOnly)
                    _mainWindow.MoveSlider(stage);
                else
                {
                    _mainWindow.MainViewModel.something_change = true;
                    _mainWindow.MainViewModel.MoveTo(stage, null, null, null, true);
                }
                Tools.DoEvents();
                var image = PrintView.GetImage(_mainWindow.ViewPort1);
                using (var stream = File.Create(Path.Combine(FramesFolder, $"frame_{index++:D4}.png")))
                    PrintView.SaveAsPng(image, stream);
            }
            _logger.Log($"Video frames created: {index}", LoggingLevel.INFO);
            GenerateVideo();
        }

        /// <summary>Keeps the window's work and animations running for the given time.</summary>
        internal static void PumpFor(int milliseconds)
        {
            var until = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < until)
            {
                Tools.DoEvents();
                Thread.Sleep(50);
            }
        }

        public void GenerateVideo()
        {
            var frames = Directory.GetFiles(FramesFolder, "*.png").OrderBy(f => f).ToList();
            var encoder = new GifBitmapEncoder();
            foreach (var frame in frames)
            {
                using (var stream = File.OpenRead(frame))
                    encoder.Frames.Add(BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad));
            }
            var video = Path.Combine(CaseFolder, "Treatment.gif");
            using (var output = File.Create(video))
                encoder.Save(output);
            _logger.Log($"Video written: {video} ({frames.Count} frames)", LoggingLevel.INFO);
        }
    }

    /// <summary>
    /// Still pictures of the case in the five standard views, at the first and the last stage, in
    /// %TEMP%\AViewer\&lt;case&gt;\StillImages. Runs on the window's thread (its caller waits for it there).
    /// </summary>
    public class StillImages
    {
        private readonly MainWindow _mainWindow;

        public StillImages(MainWindow mainWindow)
        {
            _mainWindow = mainWindow;
        }

        public Task ProcessAsync()
        {
            var folder = Path.Combine(_mainWindow.MainViewModel.CaseFolder, "StillImages");
            Directory.CreateDirectory(folder);
            var ticks = _mainWindow.SectionsSlider.Ticks;
            foreach (var (stageName, stage) in new[] { ("Pre", (int)ticks.Min()), ("Post", (int)ticks.Max()) })
            {
                _mainWindow.MainViewModel.MoveTo(stage);
                foreach (var view in new[] { "Front", "Left", "Right", "Upper", "Lower" })
                {
                    _mainWindow.ShowStillView(view);
                    VideoExporter.PumpFor(1000);
                    using (var stream = File.Create(Path.Combine(folder, $"{stageName}_{view}.png")))
                        PrintView.SaveAsPng(PrintView.GetImage(_mainWindow.ViewPort1), stream);
                }
            }
            return Task.CompletedTask;
        }
    }
}
