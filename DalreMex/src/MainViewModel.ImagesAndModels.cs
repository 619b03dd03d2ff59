/*
 * Brings patient photos and 3D dental models into the main window and manages the section slider.
 * LoadPatientImages fetches image URLs from the portal service and adds thumbnails. Their enter,
 * leave and wheel handlers share PatientImageSize and the PatientImageHover panel to show one
 * large preview at a time. LoadModel routes each TheModel by type: ALB cases are read as JSON and
 * passed to LoadAlbModels, and other files go through StLReader or TDXMLReader into the model's
 * children. CBCT cases add bone and root visuals, and the section methods rebuild the slider ticks
 * before calling Update(false) so the view follows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using GarroLix;
using GarroLix.Tools;
using HelixToolkit.Wpf;
using DynamicProperty;
using System.Threading.Tasks;
using DalreMex.Extensions;
using DalreMex.Modeling;
using Newtonsoft.Json;
using DalreMex.Aligners;
using DalreMex.ALB;
using TorviLio;

namespace DalreMex
{
    public partial class MainViewModel : Observable, INotifyPropertyChanged
    {
        /// <summary>
        /// Builds one thumbnail per image URL of the current case, then opens the images panel if
        /// any were added. Any exception is logged and swallowed, so thumbnails added before the
        /// failure stay in the panel.
        /// </summary>
        internal void LoadPatientImages()
        {
            try
            {
                string CaseId = mainWindow.caseid.ToString();
                // Case ids that begin with "20" lose those two characters before the request; for
                // example "2012345" is sent as "12345".
                if (CaseId.StartsWith("20"))
                {
                    CaseId = CaseId.Remove(0, 2);
                }
                using (PortalCoreHttpClient httpClient = new PortalCoreHttpClient())
                {
                    // The request and the read both block on .Result, so the portal call runs
                    // synchronously on the calling thread. A null list or bad JSON ends in the
                    // catch below.
                    List<PatientImage> urls = Newtonsoft.Json.JsonConvert.DeserializeObject<List<PatientImage>>(httpClient.GetAsync("/api/Verify/GetPatientImages?id=" + CaseId).Result.Content.ReadAsStringAsync().Result);
                    foreach (PatientImage url in urls)
                    {
                        if (url.url != null)
                        {
                            Image img = null;
                            // The new UI uses a 150-wide thumbnail dimmed to 0.65 opacity, which
                            // the hover handlers raise to 1 and back. The old UI uses a fixed 95
                            // by 95 square.
                            if (!App.OldUI)
                            {
                                img = new Image
                                {
                                    Width = 150,
                                    Margin = new Thickness(0, 0, 0, 10)
                                };
                                img.Opacity = .65;
                            }
                            else
                            {
                                img = new Image
                                {
                                    Width = 95,
                                    Height = 95,
                                    Margin = new Thickness(5, 0, 0, 0)
                                };
                            }
                            img.MouseEnter += Img_MouseEnter;
                            img.MouseLeave += Img_MouseLeave;
                            img.MouseWheel += Img_MouseWheel;

                            var bmp = new BitmapImage();
                            bmp.BeginInit();
                            bmp.UriSource = new Uri(url.url, UriKind.Absolute);
                            bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                            // Thumbnails are decoded at 200 pixels wide to keep memory low;
                            // Img_MouseEnter loads the full-resolution image separately.
                            bmp.DecodePixelWidth = 200;
                            bmp.EndInit();

                            img.Source = bmp;
                            // The URL is kept in Tag because Img_MouseEnter rebuilds the preview
                            // bitmap from it.
                            img.Tag = url.url;
                            mainWindow.PatientImagesPanelPanel.Children.Add(img);
                            mainWindow.PatientImagesStackPanelGeneral.Visibility = Visibility.Visible;
                        }
                    }
                    if (mainWindow.PatientImagesPanelPanel.Children.Count > 0)
                    {
                        // Opening the panel reuses the button's click handler, passing the button
                        // as sender and null event args.
                        mainWindow.PatientImagesButton_Click(mainWindow.PatientImagesButton, null);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogException("MainViewModel=>LoadPatientImage", ex);
            }
        }
        /// <summary>
        /// Reads the orientation from the file's metadata, then decodes the image from the path
        /// with that rotation applied. The file is opened twice: once for metadata only and once by
        /// BitmapImage. Freeze makes the result immutable so other threads can use it.
        /// </summary>
        public static BitmapSource LoadImageFile(string path)
        {
            Rotation orientation = Rotation.Rotate0;
            using (FileStream fs =
                    new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                // DelayCreation reads the frame's metadata without decoding pixels. If the
                // metadata is not BitmapMetadata or lacks the query, the rotation stays at 0.
                if (BitmapFrame.Create(fs, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Metadata
                        is BitmapMetadata m && m.ContainsQuery(_orientationQuery))
                {
                    object o = m.GetQuery(_orientationQuery);
                    if (o != null)
                    {
                        // The cast assumes the query returns a ushort. Any other boxed type throws
                        // InvalidCastException, which this method does not catch.
                        switch ((ushort)o)
                        {
                            // Value 6 maps to 90 degrees, 3 to 180 and 8 to 270. Any other value
                            // leaves the image unrotated.
                            case 6:
                                orientation = Rotation.Rotate90;
                                break;
                            case 3:
                                orientation = Rotation.Rotate180;
                                break;
                            case 8:
                                orientation = Rotation.Rotate270;
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
            BitmapImage bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = new Uri(path);
            bi.Rotation = orientation;
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
        /// <summary>
        /// Each wheel step changes the preview size by 20: up grows it with no upper limit, down
        /// shrinks it with a floor of 20. For example, 40 goes to 20 and then stays at 20. Errors
        /// are swallowed, including the index error when no preview is showing.
        /// </summary>
        private void Img_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            try
            {
                if (e.Delta > 0)
                {
                    PatientImageSize += 20;
                }
                else
                {
                    PatientImageSize -= 20;
                    if (PatientImageSize < 20)
                    {
                        PatientImageSize = 20;
                    }
                }
                // The preview is always the first child, because Img_MouseEnter adds one image and
                // Img_MouseLeave clears the panel.
                Image hoverImage = (Image)mainWindow.PatientImageHover.Children[0];
                hoverImage.Width = PatientImageSize;
                hoverImage.Height = PatientImageSize;
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Drops the preview bitmaps and clears the hover panel. The loading bar is hidden only
        /// when the model manager has finished computing; the check runs once per preview child, so
        /// an empty panel leaves the bar as it was. In the new UI it also removes the shadow and
        /// fades the thumbnail back to 0.65 over a quarter second.
        /// </summary>
        private void Img_MouseLeave(object sender, MouseEventArgs e)
        {
            foreach (var item in mainWindow.PatientImageHover.Children)
            {
                ((Image)item).Source = null;
                if (mainWindow.MainViewModel.MainModelManager != null && mainWindow.MainViewModel.MainModelManager.AllDataComputed)
                {
                    mainWindow.LoadingBar.IsIndeterminate = false;
                    mainWindow.LoadingBar.Visibility = Visibility.Collapsed;
                }
            }
            mainWindow.PatientImageHover.Children.Clear();
            if (!App.OldUI)
            {
                ((Image)sender).Effect = null;
                DoubleAnimation Animation = new DoubleAnimation
                {
                    To = 0.65,
                    BeginTime = TimeSpan.FromSeconds(0),
                    Duration = TimeSpan.FromSeconds(.25),
                    FillBehavior = FillBehavior.HoldEnd
                };
                ((UIElement)sender).BeginAnimation(UIElement.OpacityProperty, Animation);
            }
        }
        /// <summary>
        /// Builds the large preview for the hovered thumbnail at the current PatientImageSize. In
        /// the new UI it is placed 20,20 from the top-left, both images get drop shadows and the
        /// thumbnail fades to full opacity. The old UI places it 120 from the top with no effects.
        /// </summary>
        private void Img_MouseEnter(object sender, MouseEventArgs e)
        {
            Point mousePosition = Mouse.GetPosition(Application.Current.MainWindow);
            Image hoverImage = null;
            if (!App.OldUI)
            {
                hoverImage = new Image
                {
                    Margin = new Thickness { Left = 20, Top = 20 },
                    Width = PatientImageSize,
                    Height = PatientImageSize,
                    VerticalAlignment = VerticalAlignment.Top,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                hoverImage.Effect = new DropShadowEffect
                {
                    Color = new Color { A = 255, R = 0, G = 0, B = 0 },
                    Direction = 320,
                    ShadowDepth = 10,
                    Opacity = .55,
                    BlurRadius = 30
                };
                ((Image)sender).Effect = new DropShadowEffect
                {
                    Color = new Color { A = 255, R = 0, G = 0, B = 0 },
                    Direction = 320,
                    ShadowDepth = 5,
                    Opacity = .35,
                    BlurRadius = 30
                };
                DoubleAnimation Animation = new DoubleAnimation
                {
                    To = 1,
                    BeginTime = TimeSpan.FromSeconds(0),
                    Duration = TimeSpan.FromSeconds(.25),
                    FillBehavior = FillBehavior.HoldEnd
                };
                ((UIElement)sender).BeginAnimation(UIElement.OpacityProperty, Animation);
            }
            else
            {
                hoverImage = new Image
                {
                    Margin = new Thickness { Left = 20, Top = 120 },
                    Width = PatientImageSize,
                    Height = PatientImageSize,
                    VerticalAlignment = VerticalAlignment.Top,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
            }

            // No DecodePixelWidth is set, so this loads the full-resolution image from the URL
            // kept in Tag.
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(((Image)sender).Tag.ToString(), UriKind.Absolute);
            bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            bmp.EndInit();

            // The indeterminate bar is shown while the image downloads. Both the completed and
            // failed handlers hide it only if the model manager has finished all its data, so
            // otherwise it stays visible.
            mainWindow.LoadingBar.IsIndeterminate = true;
            mainWindow.LoadingBar.Visibility = Visibility.Visible;
            bmp.DownloadCompleted += (s, e1) =>
            {
                if (mainWindow.MainViewModel.MainModelManager != null && mainWindow.MainViewModel.MainModelManager.AllDataComputed)
                {
                    mainWindow.LoadingBar.IsIndeterminate = false;
                    mainWindow.LoadingBar.Visibility = Visibility.Collapsed;
                }
            };
            bmp.DownloadFailed += (s, e1) =>
            {
                if (mainWindow.MainViewModel.MainModelManager != null && mainWindow.MainViewModel.MainModelManager.AllDataComputed)
                {
                    mainWindow.LoadingBar.IsIndeterminate = false;
                    mainWindow.LoadingBar.Visibility = Visibility.Collapsed;
                }
            };
            hoverImage.Source = bmp;
            mainWindow.PatientImageHover.Children.Add(hoverImage);
        }
        /// <summary>
        /// Picks the highest-version model of section 0 for the arch and type, loading its visual
        /// on demand. It returns a new group holding one GeometryModel3D that shares the first
        /// visual's geometry, drawn with ToothNormal on both faces. With no match, or on any
        /// exception, it returns null; if loading leaves ModelVisual null, it returns an empty
        /// group.
        /// </summary>
        public Model3DGroup GetIndividualModel(ModelTypes modeltype, Arches arch)
        {
            try
            {
                var v = FileList.Models.Where(p => p.Arch == arch).Where(p => p.ModelType == modeltype).Where(p => p.Section == 0);
                var maxversion = v.Max(p => p.Version);
                var teeth = v.FirstOrDefault(p => p.Version == maxversion);
                if (teeth != null)
                {
                    Model3DGroup g = new Model3DGroup();
                    var mtrl = HelixToolkit.Wpf.Materials.ToothNormal;
                    if (teeth.ModelVisual == null)
                    {
                        LoadModel(teeth, mainWindow.ViewPort1, mainWindow);
                    }
                    if (teeth.ModelVisual != null)
                    {
                        GeometryModel3D gm = new GeometryModel3D()
                        {
                            Geometry = ((GeometryModel3D)teeth.ModelVisual[0].Content).Geometry,
                            Material = mtrl,
                            BackMaterial = mtrl
                        };
                        g.Children.Add(gm);
                    }
                    return g;
                }
            }
            catch (Exception ex)
            {
                _logger.LogException("MainViewModel=>GetIndividualModel", ex);
            }
            return null;
        }
        /// <summary>
        /// STL files are recognised by ".stl" anywhere in the URI, in any case; every other file
        /// uses TDXMLReader. ALB models skip the reader, return LoadAlbModel's result, while other
        /// types fill model.Models and return null.
        /// </summary>
        public static IEnumerable<TheModel> LoadModel(TheModel model, GalronexViewPort viewPort, MainWindow mainWindow)
        {
            try
            {
                ModelReader modelReader;
                if (model.URI.AbsoluteUri.ToLower().Contains(".stl"))
                {
                    modelReader = new StLReader(null);
                }
                else
                {
                    modelReader = new TDXMLReader();
                }
                modelReader.DefaultMaterial = MaterialHelper.CreateMaterial(Colors.White);
                if (model.ModelType == ModelTypes.Alb)
                {
                    return LoadAlbModel(model, viewPort, mainWindow);
                }
                else
                {
                    model.Models.LoadChilds(modelReader.Read(model.Path), model, viewPort);
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Any load error is logged and reported to the queue in automatic mode, or shown
                // in a message box otherwise. The model's file is then deleted and the process
                // exits with code 1, so the return below is never reached.
                if (mainWindow.AutomaticProces)
                {
                    _logger.LogException("MainViewModel => LoadModel", ex);
                    mainWindow.ReportToQueue(ex.Message);
                }
                else
                {
                    MessageBox.Show(ex.Message + "\n");
                }
                try
                {
                    File.Delete(model.Path);
                }
                catch (Exception ex1)
                {
                    _logger.LogException("MainViewModel => LoadModel", ex1);
                }
                Environment.Exit(1);
                return null;
            }
        }
        /// <summary>
        /// Deserializes the case on a thread-pool thread. A missing Files list throws inside the
        /// task, and the exception surfaces when the result is awaited.
        /// </summary>
        public async Task<GalronexCase2> ReadAlbAsync(string path)
        {
            return await Task.Run(() =>
            {
                using (StreamReader sr = new StreamReader(path))
                {
                    using (JsonReader reader = new JsonTextReader(sr))
                    {
                        JsonSerializer serializer = new JsonSerializer();
                        var alb = serializer.Deserialize<GalronexCase2>(reader);
                        // The geometry collections are frozen on this thread, so the window's thread can read them.
                        alb.Files.ForEach(f => f.Geometry?.Freeze());
                        return alb;
                    }
                }
            });
        }
        /// <summary>
        /// Works the same way as ReadAlbAsync, but for the CBCT case type, freezing each file's
        /// geometry before returning it.
        /// </summary>
        public async Task<GalronexCbctCase2> ReadCBCTAlbAsync(string path)
        {
            return await Task.Run(() =>
            {
                using (StreamReader sr = new StreamReader(path))
                {
                    using (JsonReader reader = new JsonTextReader(sr))
                    {
                        JsonSerializer serializer = new JsonSerializer();
                        var alb = serializer.Deserialize<GalronexCbctCase2>(reader);
                        alb.Files.ForEach(f => f.Geometry?.Freeze());
                        return alb;
                    }
                }
            });
        }
        /// <summary>
        /// Unlike the async readers, this runs synchronously on the calling thread and does not
        /// freeze any geometry.
        /// </summary>
        public static IEnumerable<TheModel> LoadAlbModel(TheModel model, GalronexViewPort viewPort, MainWindow mainWindow)
        {
            GalronexCase alb;
            using (StreamReader sr = new StreamReader(model.Path))
            {
                using (JsonReader reader = new JsonTextReader(sr))
                {
                    JsonSerializer serializer = new JsonSerializer();
                    alb = serializer.Deserialize<GalronexCase>(reader);
                }
            }
            return LoadAlbIndividualModel(mainWindow, viewPort, alb);
        }
        /// <summary>
        /// For an unmodified case whose treatment plan differs from the selected one, the user must
        /// confirm. Answering No re-enables the Clear and Export buttons and returns null without
        /// loading. Modified cases, or an empty selection, skip the question.
        /// </summary>
        public static IEnumerable<TheModel> LoadAlbIndividualModel(MainWindow mainWindow, GalronexViewPort viewPort, GalronexCase alb)
        {
            IEnumerable<TheModel> models = null;
            if (!alb.HasModification && mainWindow.viewTreatmentPlanCombobox.SelectedValue != null && alb.TreatmentPlan != mainWindow.viewTreatmentPlanCombobox.SelectedValue.ToString())
            {
                var dialogx = MessageBox.Show("Selected Treatment Plan is not the same as the opened Case\nDo you wish to Continder Anyway?", "Case Treatment Plan Issue", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (dialogx == MessageBoxResult.No)
                {
                    mainWindow.ClearButton.IsEnabled = true;
                    mainWindow.ExportButton.IsEnabled = true;
                    return models;
                }
            }
            models = LoadAlbModels(alb, viewPort);
            return models;
        }
        /// <summary>
        /// Builds a mesh for each CBCT file from its positions, triangle indices and texture
        /// coordinates, using an empty collection when there are none. Each mesh is added as a bone
        /// or root visual, with the file's matrix as its pre-treatment transform. Errors while
        /// adding a visual are logged and the loop moves on. Mesh building sits outside the try, so
        /// bad geometry ends the whole method.
        /// </summary>
        public void LoadCBCTAlbModels(GalronexViewPort viewPort, GalronexCbctCase2 alb)
        {
            _logger.Log("Loading CBCT ALB File", LoggingLevel.DEBUG);
            foreach (AlbFileCbct2 file in alb.Files)
            {
                GeometryModel3D gm2 = new GeometryModel3D
                {
                    Geometry = new MeshGeometry3D
                    {
                        Positions = new Point3DCollection(file.Geometry.Positions),
                        TriangleIndices = new Int32Collection(file.Geometry.Triangles),
                        TextureCoordinates = file.Geometry.TextureCoordinates==null? new PointCollection():new PointCollection(file.Geometry.TextureCoordinates)
                    },
                    Material = Materials.ToothNormal
                };
                try
                {
                    // ObjectType is compared with the namespace-qualified type name, so moving or
                    // renaming CbctBoneVsiVisual changes which files match.
                    if (file.ObjectType == typeof(CbctBoneVsiVisual).ToString())
                    {
                        _logger.Log("Loading CBCT Bone", LoggingLevel.DEBUG);
                        ((CbctBoneVsiVisual)AddGalronexVisual("testing", file.Arch, ModelTypes.CbctBone, viewPort, gm2, null)).PreTreatmentTransform3D = new MatrixTransform3D(file.Tranformation);
                    }
                    else
                    {
                        _logger.Log("Loading CBCT Tooth", LoggingLevel.DEBUG);
                        // The root attaches to the tooth visual with the same ObjectId. When none
                        // is found, null is passed as its tooth.
                        var foundToothVisual = AllVisuals.OfType<ToothGalronexVisual3D>().FirstOrDefault(p => p.ObjectId == file.MyToothObjectId);
                        ((CbctRootVsiVisual)AddGalronexVisual("testing", file.Arch, ModelTypes.CbctRoot, viewPort, gm2, foundToothVisual)).PreTreatmentTransform3D = new MatrixTransform3D(file.Tranformation);
                    }
                }
                catch (Exception ex) { _logger.LogException("MainViewModel => LoadCBCTAlbModels", ex); }
            }
            ShowCbct();
        }
        /// <summary>
        /// Turns on and shows both CBCT toggles, fits the camera to the scene, then refreshes.
        /// </summary>
        public void ShowCbct()
        {
            mainWindow.control.ShowCbctBone.IsChecked = true;
            mainWindow.control.ShowCbctBone.Visibility = Visibility.Visible;
            mainWindow.control.ShowCbctRoot.IsChecked = true;
            mainWindow.control.ShowCbctRoot.Visibility = Visibility.Visible;
            mainWindow.ViewPort1.ZoomExtents();
            Update(false);
        }
        /// <summary>
        /// Loads any model that has no children yet, then flattens the children of all models that
        /// have a URI. For each child it loops over every child again and writes one numbered entry
        /// per pair. Three children therefore give Item1 through Item9. Errors are shown in a
        /// message box.
        /// </summary>
        public void SaveTransformations()
        {
            try
            {
                SmartProperty sp = new SmartProperty();

                foreach (TheModel tm in FileList.Models)
                {
                    if (tm.Models.Childrens.Count == 0)
                    {
                        LoadModel(tm, mainWindow.ViewPort1, mainWindow);
                    }
                }
                List<DalreMex.Modeling.Model> t = FileList.Models
                    .Where(p => p.URI != null)
                    .SelectMany(p => p.Models.Childrens).ToList();
                int itemNo = 0;
                for (int i = 0; i < t.Count(); i++)
                {
                    var item1 = t[i];
                    {
                        // Entries take Filename from the outer child, and Index, Section and
                        // Revision from the inner child's visual.
                        foreach (DalreMex.Modeling.Model item2 in FileList.Models.Where(p => p.URI != null).SelectMany(p => p.Models.Childrens).Where(p => p != null))
                        {
                            itemNo++;
                            sp["Transformations"].ExtendedProperties["Item" + itemNo].ExtendedProperties["Filename"].Value = item1.Name;
                            sp["Transformations"].ExtendedProperties["Item" + itemNo].ExtendedProperties["Index"].Value = item2.Visual3D.Index.ToString();
                            sp["Transformations"].ExtendedProperties["Item" + itemNo].ExtendedProperties["TransformationsCollection"].ExtendedProperties["Item 1"].ExtendedProperties["Section"].Value = item2.Visual3D.ParentTheModel.Section.ToString();
                            sp["Transformations"].ExtendedProperties["Item" + itemNo].ExtendedProperties["TransformationsCollection"].ExtendedProperties["Item 1"].ExtendedProperties["Revision"].Value = item2.Visual3D.ParentTheModel.Version.ToString();
                            // A null or identity OriginalTransform3D (a new MatrixTransform3D
                            // holds the identity matrix) is replaced by the outer visual's
                            // transform relative to the inner one.
                            sp["Transformations"].ExtendedProperties["Item" + itemNo].ExtendedProperties["TransformationsCollection"].ExtendedProperties["Item 1"].ExtendedProperties["Transformation"].ExtendedProperties = item2.Visual3D.OriginalTransform3D == null || Equals(item2.Visual3D.OriginalTransform3D.Value, new MatrixTransform3D().Value)
                                ? item1.Visual3D.GetTransform3D(item2.Visual3D).ToSmartProperty()
                                : item2.Visual3D.OriginalTransform3D.ToSmartProperty();
                        }
                    }
                }
                try
                {
                    if (TransformationId == null)
                    {
                        var id = Guid.NewGuid();
                    }
                    else
                    {
                        var id = TransformationId.GetValueOrDefault();
                    }
                    // The message box is modal, so the window closes only after the user dismisses
                    // it.
                    MessageBox.Show("Finished Saving Transformations");
                    mainWindow.Close();
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message + " " + e.InnerException);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message + " " + e.InnerException, "An Error have occurred");
            }
        }
        /// <summary>
        /// Starts with 50 even sections. In aligner mode the ticks are emptied and replaced by
        /// sections 0 and 100 through AddSection, which also updates the tooth visuals. After the
        /// tooth axes are loaded, the status and section panels appear when there are at least two
        /// ticks, or for aligners.
        /// </summary>
        public void LoadTransformations()
        {
            mainWindow.SectionPanel.Visibility = Visibility.Collapsed;
            DoubleCollection dc = SplitSections(50);
            if (mainWindow.Aligner)
            {
                mainWindow.SectionsSlider.Ticks = new DoubleCollection();
                dc = AddSection(0, false);
                dc = AddSection(100, false);
            }
            LoadToothAxis();
            if (dc.Count() > 1)
            {
                mainWindow.StatusPanel.Visibility = Visibility.Visible;
            }
            if (dc.Count() >= 2 || mainWindow.Aligner)
            {
                mainWindow.SectionPanel.Visibility = Visibility.Visible;
            }
            Update(false);
        }
        /// <summary>
        /// Places ticks every 100/totalSections from 0 while the running value stays at or below
        /// 100. With 50 sections the step is 2, giving 51 ticks: 0, 2, … 100. A count of 0 makes
        /// the step infinite and yields only the 0 tick; the count must not be negative. It then
        /// moves the slider and CurrSection to the first tick and sets its range to the ticks.
        /// </summary>
        public DoubleCollection SplitSections(int totalSections)
        {
            TotalSections = totalSections;
            DoubleCollection dc = new DoubleCollection();
            var space = (double)100 / totalSections;
            var count = (double)0;
            while (count <= 100)
            {
                dc.Add(count);
                count += space;
            }
            mainWindow.SectionsSlider.Ticks = dc;
            mainWindow.SectionsSlider.Value = mainWindow.SectionsSlider.Ticks.Min();
            mainWindow.CurrSection = mainWindow.SectionsSlider.Ticks.Min();
            mainWindow.SectionsSlider.Maximum = mainWindow.SectionsSlider.Ticks.Max();
            mainWindow.SectionsSlider.Minimum = mainWindow.SectionsSlider.Ticks.Min();
            Update(false);
            return dc;
        }
        /// <summary>
        /// Adds the tick to the slider's current collection in place, so the returned collection is
        /// the same one the slider holds. Adding an existing id adds a second tick. The slider and
        /// CurrSection move back to the lowest tick.
        /// </summary>
        public DoubleCollection AddSection(int id, bool onlySlideBar = false)
        {
            DoubleCollection dc = mainWindow.SectionsSlider.Ticks;
            dc.Add(id);
            mainWindow.SectionsSlider.Ticks = dc;
            mainWindow.SectionsSlider.Value = mainWindow.SectionsSlider.Ticks.Min();
            mainWindow.CurrSection = mainWindow.SectionsSlider.Ticks.Min();
            mainWindow.SectionsSlider.Maximum = mainWindow.SectionsSlider.Ticks.Max();
            mainWindow.SectionsSlider.Minimum = mainWindow.SectionsSlider.Ticks.Min();
            // Unless only the slider is updated, each tooth visual gets the new section and the
            // sections are reorganised.
            if (!onlySlideBar)
            {
                foreach (ToothGalronexVisual3D item in AllVisuals.OfType<ToothGalronexVisual3D>())
                {
                    item.AddSection(id);
                }
                ReOrganizeSections();
            }
            // This runs even when onlySlideBar is true, cloning the previous section for every
            // base visual at ModelStatus.Section + 100.
            foreach (BaseGalronexVisual3D item in AllVisuals.OfType<BaseGalronexVisual3D>())
            {
                item.ClonePreviousSection(ModelStatus.Section + 100);
            }
            return dc;
        }
    }
}
