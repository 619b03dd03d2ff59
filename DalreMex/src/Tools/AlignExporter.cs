/*
 * Hands an aligner export off to the main window, passing the PrintVertical flag; the other
 * settings are only stored here.
 */
namespace DalreMex.Tools
{
    public class AlignExporter {
        private readonly MainWindow _mainWindow;

        public bool CloseWhenFinished { get; set; }
        public bool PrintVertical { get; set; }
        public bool IsPrintJob { get; set; }
        private readonly TorviLio.GalronexLog _logger = TorviLio.GalronexLog.Instance;

        public AlignExporter(MainWindow mainWindow) {
            CloseWhenFinished = true;
            _mainWindow = mainWindow;
        }

        public AlignExporter(bool hollow) {
            CloseWhenFinished = true;
        }

        public void Export() {
            // Export reads PrintVertical when called, so set it before calling.
            _mainWindow.auxiliaryExportAligners(PrintVertical);
        }
    }
}
