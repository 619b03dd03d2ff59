/*
 * Runs the gum calculation for the case loaded in the main window, by one of two paths. CalcAsync
 * makes the bases visible and waits for them to be rebuilt while pumping UI messages. It then
 * calculates gums and saves through the window's save handler. Process instead reports progress on
 * a status-queue message built in the constructor. It recalculates gums, redraws tooth textures,
 * saves the ALB file and reports either finished or failed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using GarroTor;

using GarroLix;

using TorviLio;
using DalreMex.Modeling;
using System.Windows.Media;
using System.Windows;
using System.Windows.Media.Media3D;
using DigitalRune.Geometry;
using DigitalRune.Mathematics.Interpolation;
using HelixToolkit.Wpf;
using Microsoft.Windows.Shell;

namespace DalreMex.Tools
{
    public class GumCalculator
    {
        private readonly MainWindow _mainWindow;
        private readonly GalronexLog _logger = GalronexLog.Instance;
        public bool CloseWhenFinished { get; set; }
        /// <summary>
        /// One message object is reused for every update; Process changes only its Status between
        /// sends.
        /// </summary>
        TorviLio.QueueMessageRequest _queueMessage;

        public GumCalculator(MainWindow mainWindow)
        {
            _mainWindow = mainWindow;
            CloseWhenFinished = true;
            // The job reports on the same queue as the 3Shape import it follows.
            _queueMessage = new TorviLio.QueueMessageRequest
            {
                ComputerName = Environment.MachineName,
                OrderNumber = mainWindow.caseid,
                PatientName = mainWindow.PatientName,
                PrintJobNumber = -1,
                QueueName = "threeshape",
                Status = "calcgums"
            };
        }

        /// <summary>
        /// Runs synchronously on the calling thread and returns only after the save handler
        /// finishes.
        /// </summary>
        public void CalcAsync() {
            _mainWindow.ViewPort1.DisableIPR = true;
            _mainWindow.MainViewModel.Update(false);
            _mainWindow.control.ShowBaseCb.IsChecked = true; //Sets Checkbox for Bases Visibility to True
            Task taskShowBase = _mainWindow.control.ShowBase(); //Recalculate Bases and Update their LowRes and HiRes Visuals
            _logger.Log("Waiting for Task ShowBase to Complete!");
            // Pumps dispatcher messages between 500 ms sleeps, so the UI keeps updating and work
            // queued on this thread can run while ShowBase finishes.
            while (!taskShowBase.IsCompleted)
            {
                Tools.DoEvents();
                System.Threading.Thread.Sleep(500);
            }
            _logger.Log("Task ShowBase has Finished!");
            // Gums are calculated only after the bases are rebuilt; the null arguments fill the
            // handler-style parameters.
            _mainWindow.CalculateGum(null, null);
            _mainWindow.SaveAlb_OnClick(null, null);
            _logger.Log("CalcGums just finished.");
        }

        /// <summary>
        /// Returns true once the whole sequence completes; any exception sets the failed status,
        /// sends it, logs and returns false.
        /// </summary>
        public async Task<bool> Process() { 
            try
            {
                // A failed queue update is only logged as a warning, and processing continues.
                var queueUpdate = await _mainWindow.UpdateQueueMessageAsync(_queueMessage);
                _logger.Log(queueUpdate ? "QueueViewer Updated" : "QueueViewer Update Failed",
                    queueUpdate ? LoggingLevel.DEBUG : LoggingLevel.WARNING);

                _logger.Log("Calculating Gums");
                // start is taken once, so each later duration log is cumulative from here, not per
                // step.
                var start = DateTime.Now;
                Tools.DoEvents(); //process messages before process
                _mainWindow.CalculateGum(null, null);
                _logger.Log("Calculating Gums took " + (DateTime.Now - start).ToString("G") + ".", LoggingLevel.DEBUG, true);
                _logger.Log("Generating Textures on Bases", LoggingLevel.DEBUG, true);
                _mainWindow.GenerateTextures = true;
                // Base visuals get empty texture coordinates here; unlike teeth, no drawing call
                // follows.
                foreach (var visual in _mainWindow.MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>())
                {
                    visual.Geometry.TextureCoordinates = new PointCollection();
                    var material = visual.Material;
                }

                _logger.Log("Drawing Textures on Teeth", LoggingLevel.DEBUG, true);
                foreach (var tooth in _mainWindow.MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>())
                {
                    // Clearing first means DrawTexture starts from an empty coordinate set for
                    // every tooth.
                    tooth.Geometry.TextureCoordinates = new PointCollection();
                    tooth.DrawTexture();
                }
                Tools.DoEvents();
                _logger.Log("Generating Textures took " + (DateTime.Now - start).ToString("G") + ".", LoggingLevel.DEBUG, true);
                // A failed save is logged but does not stop the finished status from being sent.
                var saveAlb = await _mainWindow.MainViewModel.SaveAlbFile();
                _logger.Log(saveAlb ? "Finish Saving ALB" : "Save ALB Failed",
                    saveAlb ? LoggingLevel.DEBUG : LoggingLevel.WARNING);
                _logger.Log("Finish Saving ALB");
                _queueMessage.Status = "calcgumsfinished";
                queueUpdate = await _mainWindow.UpdateQueueMessageAsync(_queueMessage);
                _logger.Log(queueUpdate ? "QueueViewer Updated" : "QueueViewer Update Failed",
                    queueUpdate ? LoggingLevel.DEBUG : LoggingLevel.WARNING);
                _logger.Log("CalcGums just finished.");
                Tools.DoEvents();
                Tools.DoEvents();
                _logger.Log("Calculating Gums Process Took " + (DateTime.Now - start).ToString("G") + ".", LoggingLevel.DEBUG, true);
                return true;
            }
            catch (Exception ex)
            {
                _queueMessage.Status = "3shapefailed";
                // This update is not awaited, so the failure status may still be sending when
                // false is returned.
                _mainWindow.UpdateQueueMessageAsync(_queueMessage);
                _logger.LogException("GumCalculator => CalcAsync",ex);
                return false;
            }
        }
    }
}
