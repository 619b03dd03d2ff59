/*
 * Provides setup and revision handling for the main view model. It nudges CBCT bone and root
 * visuals relative to the camera, and builds typed visuals from meshes, including teeth imported
 * from STL files. It saves bracket positions to the API, overlays translucent copies of teeth, and
 * summarizes aligner steps per arch for the window's labels. It also picks names for new setups
 * and loads saved revisions, either from the case service or, for guests, from compressed local
 * profile files. Revisions read here end up in CloudRevisions, which GetNewSetupName2 later scans
 * to number the next setup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DalreMex.Aligners;
using DalreMex.Helpers;
using DalreMex.Modeling;
using HelixToolkit.Wpf;
using Newtonsoft.Json;
using GarroTor;
using TorviLio;
using GarroLix.Tools;
using DalreMex.Extensions;
using static DalreMex.MainWindow;

namespace DalreMex
{
    public partial class MainViewModel : Observable, INotifyPropertyChanged
    {
        /// <summary>
        /// Moves CBCT bone and root visuals one 0.1 step in screen space: dir 0 is up, 1 down, 2
        /// left and 3 right; any other value leaves the translation at zero, so the transforms are
        /// still recombined but nothing moves.
        /// </summary>
        public void TranslateCbct(int dir)
        {
            var camera = mainWindow.ViewPort1.Camera;
            var position = camera.Position;
            var lookDir = camera.LookDirection;
            var upDir = camera.UpDirection;
            // Look × up gives the camera's right-hand axis, normalized so left/right steps are
            // exactly 0.1 long; upDir is used unnormalized, so up/down steps scale with its
            // length.
            var rightDir = Vector3D.CrossProduct(lookDir, upDir);
            rightDir.Normalize();
            var translation = new Vector3D(0, 0, 0);
            switch (dir)
            {
                case 0:
                    translation = upDir * 0.1;
                    break;
                case 1:
                    translation = upDir * -0.1;
                    break;
                case 2:
                    translation = rightDir * -0.1;
                    break;
                case 3:
                    translation = rightDir * 0.1;
                    break;
            }

            // The arch to move is inferred from which teeth are on screen: all lower gives Lower,
            // all upper gives Upper, a mix leaves None, which moves both arches. With no visible
            // teeth, All is true for an empty sequence, so Lower is chosen.
            var visibleTeeth = AllVisuals.OfType<ToothGalronexVisual3D>().Where((p) => p.OnScreen);

            GarroLix.Tools.Arches arch = GarroLix.Tools.Arches.None;

            if (visibleTeeth.All(p => p.ParentTheModel.Arch == GarroLix.Tools.Arches.Lower))
            {
                arch = GarroLix.Tools.Arches.Lower;
            }
            else
            {
                if (visibleTeeth.All(p => p.ParentTheModel.Arch == GarroLix.Tools.Arches.Upper))
                {
                    arch = GarroLix.Tools.Arches.Upper;
                }
            }

            // Only visuals that also implement ITransformable are moved; others are skipped
            // silently.
            foreach (VsiVisual visual in AllVisuals2.Where((p) => (p is CbctBoneVsiVisual || p is CbctRootVsiVisual)))
            {
                ITransformable v = visual as ITransformable;
                if (v != null)
                {
                    if (arch == GarroLix.Tools.Arches.None || visual.Arch == arch)
                    {
                        // The step is folded into the pre-treatment transform, so repeated calls
                        // accumulate; UpdateTransform must follow for the new transform to take
                        // effect on screen.
                        v.PreTreatmentTransform3D = Transform3DHelper.CombineTransform(v.PreTreatmentTransform3D, new TranslateTransform3D(translation));
                        v.UpdateTransform();
                    }
                }
            }
        }
        /// <summary>
        /// Round-trips the model through STL in memory and returns a new visual holding the first
        /// non-empty mesh read back, painted with a fixed default material; if every child is
        /// empty, Content is null.
        /// </summary>
        private ModelVisual3D ApplyModelTransform(ModelVisual3D model)
        {
            var exporter = new StlExporter();
            using (var ms = new MemoryStream())
            {
                exporter.Export(model, ms);
                // Rewinding is required because the exporter leaves the stream at its end, and the
                // reader would otherwise see no data.
                ms.Position = 0;
                var reader = new StLReader();
                reader.DefaultMaterial = MaterialHelper.CreateMaterial(Color.FromRgb(255, 240, 241));
                var group = reader.Read(ms);
                return new ModelVisual3D() { Content = group.Children.FirstOrDefault((p) => !p.Bounds.IsEmpty) };
            }
        }
        /// <summary>
        /// Wraps content in the visual class matching modelType and returns it, or null for a type
        /// with no case here. Mesh types get a model built from name, arch and type; CBCT types are
        /// attached to UpperModel for the upper arch and to LowerModel for anything else.
        /// </summary>
        public object AddGalronexVisual(string name, GarroLix.Tools.Arches arch, GarroLix.Tools.ModelTypes modelType, GalronexViewPort viewPort, Model3D content, ToothGalronexVisual3D tooth = null, ToothIndexer indexer = null, Model3D originalModel = null)
        {
            var m = content.ToGeometryModel3D();
            m.Material = null;
            m.BackMaterial = null;
            var builder = new TheModelBuilder(name, arch, modelType);
            int i = 0;


            // Returns v when it has a value; otherwise returns b and then increments it. Each case
            // calls it once with null on a fresh counter, so st is always 0.
            int? nextString(int? v, ref int b) { if (v == null) { return b++; } return v; }

            object visual = null;
            switch (modelType)
            {
                case GarroLix.Tools.ModelTypes.Base:
                    {
                        int st = nextString(null, ref i).Value;

                        visual = new BaseGalronexVisual3D(st, builder.TheModel, viewPort, content);
                        if (originalModel != null)
                        {
                            (visual as BaseGalronexVisual3D).OriginalStl = originalModel;
                        }
                        break;
                    }
                case GarroLix.Tools.ModelTypes.Bracket:
                    {
                        int st = nextString(null, ref i).Value;

                        visual = new BracketGalronexVisual3D(st, builder.TheModel, viewPort, content);
                        break;
                    }
                case GarroLix.Tools.ModelTypes.Tooth:
                    {
                        int st = nextString(null, ref i).Value;

                        visual = new ToothGalronexVisual3D(st, builder.TheModel, viewPort, content);


                        // Tooth identity and axis are set only when an indexer is supplied;
                        // otherwise the tooth keeps whatever its constructor gave it.
                        if (indexer != null)
                        {
                            (visual as ToothGalronexVisual3D).ToothId = indexer.ToothId;
                            (visual as ToothGalronexVisual3D).ToothIdIndex = indexer.ToothIndex;
                            (visual as ToothGalronexVisual3D).LoadToothAxisTransform(indexer.Angle);
                        }
                        break;
                    }
                case GarroLix.Tools.ModelTypes.Jig:
                    {
                        int st = nextString(null, ref i).Value;

                        visual = new JigGalronexVisual3D(st, builder.TheModel, viewPort, content);
                        break;
                    }
                case GarroLix.Tools.ModelTypes.Root:
                    {
                        int st = nextString(null, ref i).Value;

                        visual = new RootGalronexVisual3D(st, builder.TheModel, viewPort, content);
                        break;
                    }
                case ModelTypes.TemporaryRoot:
                    {
                        int st = nextString(null, ref i).Value;

                        visual = new TemporaryRootGalronexVisual3D(st, builder.TheModel, viewPort, content);
                        break;
                    }
                case ModelTypes.Print:
                    {
                        int st = nextString(null, ref i).Value;

                        visual = new PrintGalronexVisual3D(st, builder.TheModel, viewPort, content);
                        break;
                    }
                case ModelTypes.PostTreatmentSetup:
                    {
                        int st = nextString(null, ref i).Value;

                        visual = new PostTreatmentGalronexVisual3D(st, builder.TheModel, viewPort, content);
                        break;
                    }
                case ModelTypes.CbctBone:
                    {
                        // CBCT visuals take a group rather than a bare model, so the single
                        // content model is wrapped in a new group.
                        var group = new Model3DGroup();
                        group.Children.Add(content);
                        visual = new CbctBoneVsiVisual(viewPort, arch == GarroLix.Tools.Arches.Upper ? UpperModel : LowerModel, group, arch);
                        break;
                    }
                case ModelTypes.CbctRoot:
                    {
                        var group = new Model3DGroup();
                        group.Children.Add(content);
                        // Only this case uses the tooth argument; every other case ignores it.
                        visual = new CbctRootVsiVisual(tooth, viewPort, arch == GarroLix.Tools.Arches.Upper ? UpperModel : LowerModel, group, arch);
                        break;
                    }
            }
            if (visual == null)
            {
                return null;
            }
            // Only GalronexVisual3D instances are registered through the builder. Any other visual
            // is only returned to the caller.
            if (visual is GalronexVisual3D)
            {
                // The builder returns the final model for the visual, and that model goes to the
                // single-argument overload.
                AddGalronexVisual(builder.AddVisualGetFinalTheModel(visual as GalronexVisual3D));
            }
            return visual;
        }
        /// <summary>
        /// Imports one STL file as a jaw base or a tooth, rebuilding its mesh triangle by triangle
        /// and deriving the arch from the file name.
        /// </summary>
        public void Import3ShapeFile(string file)
        {
            string name = Path.GetFileNameWithoutExtension(file);
            // Any name containing "jaw", in any case, becomes a Base; everything else is a Tooth.
            var modelType = (name != null && name.ToLower().Contains("jaw")) ? ModelTypes.Base : ModelTypes.Tooth;
            var content = new StLReader().Read(file);
            var group = new Model3DGroup();
            var mg = new MeshGeometry3D();
            // Only the first child of the read group is used. Its positions are taken three at a
            // time as one triangle, so the count is assumed to be a multiple of three.
            for (int i = 0; i < ((content.Children[0] as GeometryModel3D).Geometry as MeshGeometry3D).Positions.Count; i += 3)
            {
                GarroTors.AddTriangle(mg, ((content.Children[0] as GeometryModel3D).Geometry as MeshGeometry3D).Positions[i], ((content.Children[0] as GeometryModel3D).Geometry as MeshGeometry3D).Positions[i + 1],
                    ((content.Children[0] as GeometryModel3D).Geometry as MeshGeometry3D).Positions[i + 2]);
            }
            var model = new GeometryModel3D(mg, Materials.ToothNormal);
            group.Children.Add(model);


            // "lower" wins over "upper"; with neither in the name, the second underscore-separated
            // field must be an integer. For example, "tooth_21" gives 21 > 16 and so Lower, while
            // "tooth_11" stays Upper. A name without an underscore or with a non-numeric field
            // throws here.
            var arch = Arches.Upper;
            if (name.ToLower().Contains("lower"))
            {
                arch = Arches.Lower;
            }
            else
            {
                if (!(name.ToLower().Contains("upper")))
                {
                    if (int.Parse(name.Split('_')[1]) > 16)
                    {
                        arch = Arches.Lower;
                    }
                }
            }
            AddGalronexVisual(name, arch, modelType, mainWindow.ViewPort1, group.Children[0] as GeometryModel3D);
        }

        /// <summary>
        /// Deletes the files directly inside this case's AViewer temp folder; subfolders and their
        /// contents are left alone, and a missing folder is a no-op.
        /// </summary>
        public void DeleteAllTemp()
        {
            string strPath = System.IO.Path.GetTempPath() + "\\AViewer\\" + mainWindow.caseid + "\\";
            if (!System.IO.Directory.Exists(strPath)) return;
            System.IO.Directory.GetFiles(strPath, "*.*").ToList().ForEach(delegate (string p)
            {
                try
                {
                    System.IO.File.Delete(p);
                }
                catch (Exception)
                {
                    // A single failed delete ends the whole process with exit code 1 after the
                    // message, so later files are not attempted.
                    MessageBox.Show("An Error have occurred.");
                    Environment.Exit(1);
                }
            });
        }

        /// <summary>
        /// Replaces the case's saved bracket positions (the BracketPositions table that
        /// LoadBracketPositionFromCloudAsync reads) with the brackets placed now: each one's shape key and three
        /// placement points, its mesh kept in the local bracket library.
        /// </summary>
        public async void ClearBracketPositions()
        {
            // async void gives callers nothing to await, so every failure must be handled inside
            // this try.
            try
            {
                // BracketPositions is replaced before the upload, so it holds the new snapshot
                // even if the post below fails.
                BracketPositions = AllVisuals.OfType<BracketGalronexVisual3D>().Select(p => new BracketPositionData(p)).ToList();
                var packet = new DynamicObject<List<BracketPositionData>>
                {
                    tablename = "BracketPositions",
                    uniqueid = mainWindow.caseid.ToString(),
                    data = BracketPositions
                };
                using (var client = new GalronexApiHttpClient(Properties.Settings.Default.GalronexApiBaseAddress))
                {
                    // The JSON is sent encoded as UTF-16 (Encoding.Unicode), and the content type
                    // header states that encoding.
                    var content = new StringContent(JsonConvert.SerializeObject(packet), Encoding.Unicode, "application/json");
                    var result = await client.PostAsync("/api/BigData/DynamicBigData", content);
                    // A non-success HTTP status becomes an exception here, so the count message
                    // below appears only after the server accepts the post.
                    result.EnsureSuccessStatusCode();
                }
                MessageBox.Show($"{BracketPositions.Count} bracket positions saved.");
            }
            catch (Exception ex)
            {
                _logger.LogException("MainViewModel => ClearBracketPositions", ex);
                MessageBox.Show(ex.Message);
            }
        }
        /// <summary>
        /// Rebuilds the light-green, 0.7-opacity overlays from scratch: old overlays are always
        /// removed, and new ones are added only while the checkbox is checked.
        /// </summary>
        public void ShowSuperImpose()
        {
            // ToList snapshots the overlays so removing them does not change the collection being
            // enumerated.
            foreach (SuperImposedModelVisual3D superImposedVisual in mainWindow.ViewPort1.Children.OfType<SuperImposedModelVisual3D>().ToList())
            {
                mainWindow.ViewPort1.Children.Remove(superImposedVisual);
            }
            if (mainWindow.control.ShowSuperImposeCb.IsChecked.Value)
            {
                // Overlays follow ShouldBeOnScreen rather than OnScreen, which TranslateCbct uses.
                foreach (ToothGalronexVisual3D visual in AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.ShouldBeOnScreen))
                {
                    SuperImposedModelVisual3D superImposedVisual = new SuperImposedModelVisual3D
                    {
                        Content = new GeometryModel3D()
                        {
                            Geometry = new MeshGeometry3D()
                            {
                                Positions = visual.Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().Positions,
                                Normals = visual.Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().Normals,
                                TriangleIndices = visual.Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().TriangleIndices
                            },
                            Material = MaterialHelper.CreateMaterial(System.Windows.Media.Colors.LightGreen, 0.7)
                        }
                    };
                    mainWindow.ViewPort1.Children.Add(superImposedVisual);
               }
            }
        }

        /// <summary>
        /// Builds one upper and one lower section per aligner key taken from the first tooth. Each
        /// section is marked setup or empty-delay if any tooth of that arch is, and takes the
        /// highest single speed among them; for example, teeth at 0.2 and 0.25 give 0.25. First
        /// throws when there are no teeth.
        /// </summary>
        public AlignerSectionKeys GetAlignersForSections()
        {
            var keys = this.AllVisuals.OfType<ToothGalronexVisual3D>().First().Aligners.Keys;

            AlignerSectionKeys alignersOrderLists = new AlignerSectionKeys()
            {
                UpperArch = new Dictionary<int, AlignerSection>(),
                LowerArch = new Dictionary<int, AlignerSection>()
            };
            foreach (int key in keys)
            {
                AlignerSection upperSection = new AlignerSection();
                alignersOrderLists.UpperArch.Add(key, upperSection);

                AlignerSection lowerSection = new AlignerSection();
                alignersOrderLists.LowerArch.Add(key, lowerSection);

                // Every tooth is read for every key, so any failure reading a tooth's aligner for
                // a key ends the whole method instead of skipping that tooth.
                foreach (ToothGalronexVisual3D visual in AllVisuals.OfType<ToothGalronexVisual3D>())
                {
                    try
                    {

                        Aligner aligners = visual.Aligners[key];
                        // Any arch other than Upper is counted in the lower section.
                        AlignerSection currentSection = visual.ParentTheModel.Arch == GarroLix.Tools.Arches.Upper ? upperSection : lowerSection;
                        
                        if (aligners.IsSetup)
                        {
                            currentSection.IsSetup = true;
                        }

                        if (currentSection.Speed < aligners.Speed)
                            currentSection.Speed = aligners.Speed;

                        if (aligners.isEmptyDelay)
                        {
                            currentSection.Empty_Delay = true;
                        }
                    }
                    catch (Exception e)
                    {
                        throw;
                    }

                }
            }
            return alignersOrderLists;
        }
        /// <summary>
        /// Counts distinct active aligner keys per arch and finds each arch's largest total tooth
        /// movement, optionally writing both to the window's labels.
        /// </summary>
        public AlignerKeys UpdateAlignerStatus(bool updateScreen = true)
        {
            IDictionary<int, bool> upperKeys = new Dictionary<int, bool>();
            IDictionary<int, bool> lowerKeys = new Dictionary<int, bool>();
            double upperMaxSpeed = 0.0;
            double lowerMaxSpeed = 0.0;
            foreach (ToothGalronexVisual3D toothGalronexVisual3D in AllVisuals.OfType<ToothGalronexVisual3D>())
            {
                double speed = 0.0;
                // Each tooth's speed is the sum of its active aligners' speeds, not their maximum;
                // for example, 0.25, 0.25 and an empty delay give 0.5, unlike
                // GetAlignersForSections, which keeps the single highest speed.
                foreach (KeyValuePair<int, Aligner> keyValuePair in toothGalronexVisual3D.Aligners.Select(a => new KeyValuePair<int, Aligner>(a.Key, a)))
                {
                    // An aligner counts as active when it moves the tooth or is an empty delay, so
                    // delay steps add to the key count but not to speed.
                    if (keyValuePair.Value.Speed > 0.0 || keyValuePair.Value.isEmptyDelay)
                    {
                        speed += keyValuePair.Value.Speed;
                        // The first tooth that adds a key fixes that key's IsSetup flag; later
                        // teeth with the same key do not change it.
                        if (toothGalronexVisual3D.ParentTheModel.Arch == GarroLix.Tools.Arches.Upper && !upperKeys.ContainsKey(keyValuePair.Key))
                        {
                            upperKeys.Add(keyValuePair.Key, toothGalronexVisual3D.Aligners[keyValuePair.Key].IsSetup);
                        }
                        if (toothGalronexVisual3D.ParentTheModel.Arch == GarroLix.Tools.Arches.Lower && !lowerKeys.ContainsKey(keyValuePair.Key))
                        {
                            lowerKeys.Add(keyValuePair.Key, toothGalronexVisual3D.Aligners[keyValuePair.Key].IsSetup);
                    }
                    }
                }
                // Teeth whose arch is neither Upper nor Lower add no keys and no speed to either
                // arch.
                if (toothGalronexVisual3D.ParentTheModel.Arch == GarroLix.Tools.Arches.Upper && upperMaxSpeed < speed)
                {
                    upperMaxSpeed = speed;
                }
                if (toothGalronexVisual3D.ParentTheModel.Arch == GarroLix.Tools.Arches.Lower && lowerMaxSpeed < speed)
                {
                    lowerMaxSpeed = speed;
                }
            }
            if (updateScreen)
            {
                mainWindow.UpperArchAlignersTb.Text = string.Format("Upper Arch Aligners: {0}", upperKeys.Keys.Count);
                mainWindow.LowerArchAlignersTb.Text = string.Format("Lower Arch Aligners: {0}", lowerKeys.Keys.Count);
                mainWindow.UpperMaxSpeedTb.Text = string.Format("Upper Max Speed: {0}", upperMaxSpeed.ToString("0.00"));
                mainWindow.LowerMaxSpeedTb.Text = string.Format("Lower Max Speed: {0}", lowerMaxSpeed.ToString("0.00"));
                // Adding and then removing the same tick leaves Ticks as it was, but changes the
                // collection twice.
                mainWindow.SectionsSlider.Ticks.Add(50000);
                mainWindow.SectionsSlider.Ticks.Remove(50000);
            }
            return new AlignerKeys()
            {
                UpperArch = upperKeys,
                LowerArch = lowerKeys
            };
        }

        public void SaveCurrentSetup(double value)
        {
        }
        /// <summary>
        /// Picks the name for a new cloud setup from the "Setup N" keys in CloudRevisions, reusing
        /// the highest one when the same user saved it. For example, keys Setup 1 and Setup 3 give
        /// "Setup 3" for their owner and "Setup 4" for anyone else.
        /// </summary>
        public string GetNewSetupName2(string username = null)
        {
            if (username == null)
            {
                // Without an explicit user, ownership is checked against the signed-in user.
                username = App.UserId;
            }
            var name = "Setup 1";
            if (CloudRevisions == null)
            {
                return name;
            }
            List<int> nums = new List<int>();
            foreach (var key in CloudRevisions.Keys)
            {
                // Each key must have an integer as its second space-separated word; a key of
                // another shape throws out of the method, since this loop is outside the try.
                nums.Add(int.Parse(key.Split(' ')[1]));
            }
            // With an empty but non-null CloudRevisions, max is 0, the lookup of "Setup 0" fails
            // and is logged, and the result is "Setup 1".
            int max = (from p in nums
                       orderby p descending
                       select p).FirstOrDefault();
            int st = 1;
            try
            {

                // A missing "Setup max" entry throws here and leaves st at 1, so the next number
                // is used.
                if (CloudRevisions["Setup " + max].UserName == username)
                {
                    st = 0;
                }
            }
            catch (Exception ex)
            {
                _logger.LogException("MainViewModel => GetNewSetupName2", ex);
            }

            name = "Setup " + (max + st);
            return name;
        }
        /// <summary>
        /// Names a new setup from the first tooth's saved setups: the most recently saved one keeps
        /// its name if the current user saved it, and otherwise its number goes up by one. First
        /// throws when there are no teeth.
        /// </summary>
        public string GetNewSetupName()
        {
            ToothGalronexVisual3D toothGalronexVisual3D = AllVisuals.OfType<ToothGalronexVisual3D>().First();
            if (toothGalronexVisual3D.PreviousSetups == null)
            {
                return "Setup 1";
            }
            KeyValuePair<string, Setup> lastest = (from p in toothGalronexVisual3D.PreviousSetups
                                                   orderby p.Value.SavedDate descending
                                                   select p).FirstOrDefault();
            string name = "Setup 1";
            // An empty PreviousSetups yields a default pair with a null Value, which keeps "Setup
            // 1".
            if (lastest.Value != null)
            {
                if (lastest.Value.UserName == App.UserId)
                {
                    name = lastest.Key;
                }
                else
                {
                    // The latest key must read "word number", such as "Setup 2", which becomes
                    // "Setup 3".
                    int st = int.Parse(lastest.Key.Split(' ')[1]);
                    name = "Setup " + (++st);
                }
            }
            return name;
        }
        /// <summary>
        /// Parses revision JSON in either the wrapped form (a revision view model whose Data string
        /// holds a packet) or a plain name-to-revision dictionary, then fills in item revisions
        /// that exist only in their compressed field.
        /// </summary>
        public IDictionary<string, CloudRevision> ReadRevisions(string data)
        {
            IDictionary<string, CloudRevision> revisions;

            try
            {
                var revisionsData = JsonConvert.DeserializeObject<DalreMex.Models.SetupRevisionViewModel>(data);
                revisions = JsonConvert.DeserializeObject<DynamicObject<IDictionary<string, CloudRevision>>>(revisionsData.Data).data;
            }
            catch (Exception ex)
            {
                // Any failure in the wrapped form falls back to the plain dictionary; if that
                // parse also fails, the exception leaves the method.
                revisions = JsonConvert.DeserializeObject<Dictionary<string, CloudRevision>>(data);
            }

            foreach (KeyValuePair<string, CloudRevision> revision in revisions)
            {
                if (revision.Value.CloudItemRevisions == null && revision.Value.CloudItemRevisionsCompressed != null)
                {
                    try
                    {
                        // The compressed field is first treated as compressed text and, if that
                        // fails at any step, parsed again as plain JSON.
                        revision.Value.CloudItemRevisions = JsonConvert.DeserializeObject<List<CloudItemRevision>>(Decompress(revision.Value.CloudItemRevisionsCompressed));
                    }
                    catch (Exception ex)
                    {
                        revision.Value.CloudItemRevisions = JsonConvert.DeserializeObject<List<CloudItemRevision>>(revision.Value.CloudItemRevisionsCompressed);
                    }
                }
            }
            return revisions;
        }

        /// <summary>
        /// Loads revisions and returns true on success. Signed-in users fetch them from the case
        /// service. Guests read every compressed "setup" file under the application's profiles
        /// folder, keep one revision per file and register the setups with the window before a
        /// setup is opened.
        /// </summary>
        public async Task<bool> LoadRevisionsFromCloud()
        {
            if (!App.IsGuest)
            {

                var body = new
                {
                    CaseInfo = new
                    {
                        SessionId = mainWindow.session.SessionId,
                        Client = "Desktop",
                        CaseId = mainWindow.caseid,
                        UserId = App.UserId,
                        Role = App.CurrentRole.Name
                    }
                };
                // The request body is encoded as ASCII, so non-ASCII characters in any field are
                // not kept as sent.
                var byteData = Encoding.ASCII.GetBytes(JsonConvert.SerializeObject(body));
                try
                {
                    // Because of ConfigureAwait(false), the code after this await, including the
                    // CloudRevisions assignment, may run on a thread-pool thread rather than the
                    // UI thread.
                    var response = await HttpRequestManager.httpCaseService.GetRevisionsAsync(byteData).ConfigureAwait(false);

                    if (response.Code != 0)
                    {
                        throw new Exception(response.Message);
                    }

                    // Unlike ReadRevisions, the item revisions here have no plain-JSON fallback,
                    // so a bad compressed field ends in the catch and CloudRevisions keeps its
                    // previous value.
                    var revisions = Newtonsoft.Json.JsonConvert.DeserializeObject<IDictionary<string, CloudRevision>>(Decompress(response.Data));

                    foreach (var revision in revisions)
                    {
                        if(revision.Value.CloudItemRevisions == null && revision.Value.CloudItemRevisionsCompressed != null)
                        {
                            revision.Value.CloudItemRevisions = JsonConvert.DeserializeObject<List<CloudItemRevision>>(Decompress(revision.Value.CloudItemRevisionsCompressed));
                        }
                    }

                    this.CloudRevisions = revisions;

                    // A non-zero code has already thrown above, so this is true whenever it is
                    // reached.
                    return response.Code == 0;
                }
                catch (Exception ex)
                {
                    App.logger.LogException("MainViewModel => LoadRevisionsFromCloud", ex);
                    return false;
                }
            }
            else
            {
                try
                {
                    var dir = AppDomain.CurrentDomain.BaseDirectory + "\\profiles\\";
                    var allRevisions = new Dictionary<string, CloudRevision>();
                    if (Directory.Exists(dir))
                    {
                        var profiles = Directory.GetFiles(dir);
                        foreach (string prof in profiles)
                        {
                            // The match is case-sensitive and on the file name only; a file name
                            // containing "Setup" is skipped.
                            if (Path.GetFileName(prof).Contains("setup"))
                            {
                                Stream myStream = File.OpenRead(prof);
                                var decomrpessed = Decompress(myStream);
                                
                                var revisions = JsonConvert.DeserializeObject<Dictionary<string, CloudRevision>>(decomrpessed);
                                // Only the first revision in each file is used; files that parse
                                // to an empty dictionary are ignored.
                                var key = revisions.Keys.FirstOrDefault();
                                if (key != null)
                                {
                                    revisions[key].Latest = false;
                                    // When two files hold the same setup name, the first file read
                                    // supplies the revision kept.
                                    if (!allRevisions.ContainsKey(key))
                                    {
                                        allRevisions.Add(key, revisions[key]);
                                    }
                                     
                                    var result = new LatestSetupResult();
                                    result.CaseId = mainWindow.caseid;
                                    result.LatestSetupName = key;
                                    result.SessionId = revisions[key].SessionId;
                                    result.IsActiveSetup = 1;
                                    result.NotUpper = revisions[key].Notes.upperarch;
                                    result.NotLower = revisions[key].Notes.lowerarch;
                                    // Both arches take the revision of the first item revision,
                                    // and an empty item list throws here, sending the method to
                                    // the catch.
                                    result.SetUpUpper = revisions[key].CloudItemRevisions?[0]?.Revision;
                                    result.SetUpLower = revisions[key].CloudItemRevisions?[0]?.Revision;
                                    // The setup is added to the window's results only when that
                                    // list already has entries and none shares this name; a null
                                    // or empty list adds nothing.
                                    if (mainWindow.latestSetupResults != null &&
                                        mainWindow.latestSetupResults.Count > 0)
                                    {
                                        var latestResult =
                                            (from p in mainWindow.latestSetupResults
                                                 where p.LatestSetupName == key
                                                 select p).FirstOrDefault();
                                        if (latestResult == null)
                                        {
                                            // New entries start with blank notes for both arches
                                            // and page 1 for each.
                                            result.Notes = "{\"UpperNote\":\"\",\"LowerNote\":\"\",\"UpperPage\": \"1\",\"LowerPage\": \"1\"}";
                                            mainWindow.latestSetupResults.Add(result);
                                        }
                                        else
                                        {
                                            // An existing entry's saved notes replace the notes
                                            // read from the file, on this file's revision object.
                                            revisions[key].Notes = Newtonsoft.Json.JsonConvert.DeserializeObject<Note>(latestResult.Notes);
                                        }
                                    }
                                }
                            }
                        }
                        // Revisions go to the window's view model when it is a MainViewModel.
                        // Otherwise they go to this view model (the window's MainViewModel).
                        if(mainWindow != null)
                        {
                            var mainVm = mainWindow.DataContext as MainViewModel;
                            if (mainVm != null)
                            {
                                mainVm.CloudRevisions = allRevisions;
                            }
                            else
                            {
                                CloudRevisions = allRevisions;
                            }
                        }
                        // A setup opens as on the cloud path. With no setup in the folder
                        // OpenRevision throws and the catch below returns false; a missing folder
                        // falls through to false.
                        OpenActiveRevision();
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    App.logger.LogException("MainViewModel => LoadRevisionsFromCloud", ex);
                    return false;
                }
            }
            return false;

        }
    }
}
