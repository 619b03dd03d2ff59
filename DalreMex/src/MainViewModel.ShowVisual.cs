/*
 * Places the upper and lower arch gum models in the 3D view for the chosen treatment section, then
 * refreshes the occlusogram, section overlays, controls and manipulators. Each arch takes its pose
 * from its first tooth visual's aligner chain, between the key-0 aligner and the highest-keyed
 * setup aligner, with special handling for bite-jump stages. BiteJumpBackupAligners fills the
 * shared CurrentTeeth cache with per-stage transformed tooth meshes, keyed by arch, stage and
 * tooth index. The two UploadMorphFile overloads serialize data to JSON in a temporary file and
 * post it as multipart form data to the portal, tagged with CaseID.
 */
using DalreMex.Aligners;
using DalreMex.Algorithm;
using DalreMex.AttachmentLibrary;
using DalreMex.BackEnd;
using DalreMex.BiteJump;
using DalreMex.BiteJumps;
using DalreMex.Constants.TessMatchesType;
using DalreMex.Controls;
using DalreMex.Dialogs;
using DalreMex.Estimate;
using DalreMex.Extensions;
using DalreMex.Helpers;
using DalreMex.Interfaces;
using DalreMex.Interfaces.IPC;
using DalreMex.Listeners;
using DalreMex.Measurements;
using DalreMex.Modeling;
using DalreMex.Models;
using DalreMex.Occlusogram;
using DalreMex.Phases;
using DalreMex.Tess;
using DalreMex.TraceabilityEvents;
using DalreMex.TrackBalls;
using DalreMex.Warnings;
using GarroTor;
using GarroLix;
using GarroLix.Attachments;
using GarroLix.Attachments.Structs;
using GarroLix.Modeling;
using GarroLix.Tools;
using g3;
using HelixToolkit.Wpf;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;

namespace DalreMex
{
    public partial class MainViewModel : Observable, INotifyPropertyChanged 
    {
        /// <summary>
        /// Being async void, callers cannot await it, and the method returns to them at the first
        /// await, before the occlusogram and later updates finish.
        /// </summary>
        private async void ShowVisual(bool updatePenetrationIndicators = false)
        {
            // Creates both arch model containers on first use so that later transform assignments
            // have targets.
            if (this._upperModel == null)
                this._upperModel = new ModelVisual3D();
            if (this._lowerModel == null)
                this._lowerModel = new ModelVisual3D();
            var viewport = this.mainWindow.ViewPort1;

            mainWindow.ControlsVisibility.ShowFrontViewControls(Visibility.Visible);

            // Cutting is switched off while transforms change and restored to its earlier state
            // near the end, and also before the early returns when an arch visual is missing.
            bool cutting_was_enabled = this.mainWindow.cuttingGroup.IsEnabled;

            if (cutting_was_enabled)
                this.mainWindow.cuttingGroup.IsEnabled = false;

            // The opacity pass runs before any transform is recomputed, and the flag is passed
            // through unchanged.
            this.ShowByOpacity(updatePenetrationIndicators);

            // Each on-screen visual that implements ITransformable recomputes its own transform
            // before the arch gum poses are set.
            foreach (var showing in viewport.ScreenVisuals().OfType<ITransformable>())
                showing.UpdateTransform();

            // Only the first upper tooth visual is used, and its aligner chain drives the gum
            // transform for the whole upper model.
            var upper_visual = this.AllVisuals.OfType<ToothGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Upper);
            // With no upper visual, cutting is restored and the method returns, so the lower arch,
            // occlusogram and all later updates are skipped.
            if (upper_visual == null)
            {
                this.mainWindow.cuttingGroup.IsEnabled = cutting_was_enabled;
                return;
            }

            // This section is compared with aligner keys, which the label conversion below treats
            // as 100 per aligner.
            int section = this.ModelStatus.GetSection(upper_visual);
            bool lastAligner = false;
            // When the view-only slider is visible it alone decides whether the last aligner is
            // showing; otherwise the main slider does.
            if (this.mainWindow.ViewOnlySectionsSlider.Visibility == Visibility.Visible)
                lastAligner = this.mainWindow.ViewOnlySectionsSlider.Value == this.mainWindow.ViewOnlySectionsSlider.Maximum;
            else
                lastAligner = this.mainWindow.SectionsSlider.Value == this.mainWindow.SectionsSlider.Maximum;

            // Interpolation needs key 0 as its starting pose; without it the upper transform keeps
            // whatever value it had.
            if (upper_visual.Aligners.ContainsKey(0))
            {
                var first = upper_visual.Aligners[0];
                // Picks the setup aligner with the highest key; if none is setup the upper
                // transform is left untouched.
                var last = upper_visual.Aligners.Where(p => p.IsSetup).OrderByDescending(p => p.Key).FirstOrDefault();

                if (last != null)
                {
                    int final_section = last.Key;
                    // Outside edit mode the end stage comes from the largest numbered aligner
                    // label, skipping "*" labels. For example, labels "12" and "15" give 1500.
                    // Non-numeric labels are skipped, and with no numeric label the setup key is
                    // kept.
                    if (!this.mainWindow.edit_mode && this.UpperAligners.Count > 0)
                    {
                        int label_number;
                        var numbered = this.UpperAligners.Where(p => int.TryParse(p.Value.FormattedText.Text, out label_number)).ToList();
                        if (numbered.Count > 0)
                            final_section = numbered.Max(p => int.Parse(p.Value.FormattedText.Text)) * 100;
                    }

                    // When the only setup aligner is key 0 itself, the gum uses its transformation
                    // with no interpolation.
                    if (first == last)
                    {
                        this.UpperModel.Transform = new MatrixTransform3D(first.GumTransformation);
                    }
                    else
                    {


                        // Example: first key 0, final_section 1500, section 700 gives 700 of 1500
                        // steps; a section of 2000 is clamped to 1500.
                        int total_steps = final_section - first.Key;
                        int current_step = section - first.Key;
                        if (current_step > total_steps)
                            current_step = total_steps;

                        // With a bite-jump start set on a last aligner that is not an end stage,
                        // the chain is walked from the first aligner to the first one whose number
                        // reaches the start. A label that does not parse counts as 0, because
                        // TryParse overwrites the -1. If none qualifies, the walk stops on the
                        // last aligner.
                        if (last.StartBiteJumpAligner > 0 && !last.EndBiteJumpStage)
                        {
                            var check_aligner = first;
                            while (check_aligner != last)
                            {
                                int would_result = -1;
                                int.TryParse(upper_visual.GetAlignerNumber(check_aligner.Key), out would_result);
                                if (would_result >= last.StartBiteJumpAligner)
                                    break;

                                check_aligner = check_aligner.Next();
                            }

                            // Before the bite-jump aligner the gum stays at the first pose. From
                            // it on, steps are counted from that aligner's key, for example key
                            // 800, final 1500 and section 1000 give 200 of 700 steps.
                            if (section < check_aligner.Key)
                            {
                                this.UpperModel.Transform = new MatrixTransform3D(first.GumTransformation);
                            }
                            else
                            {
                                total_steps = final_section - check_aligner.Key;
                                current_step = section - check_aligner.Key;
                                if (current_step > total_steps)
                                    current_step = total_steps;

                                // The endpoints are still the first and last gum poses; only the
                                // step range shifts to start at the bite-jump aligner.
                                this.UpperModel.Transform = GarroTors.GetDividedTransform3DGroup(new MatrixTransform3D(first.GumTransformation),
                                    new MatrixTransform3D(last.GumTransformation), total_steps, current_step);
                            }
                        }
                        else if (last.EndBiteJumpStage & lastAligner)
                        {
                            // For an end bite-jump stage the gum moves straight to the last pose,
                            // but only while the slider sits at its maximum.
                            this.UpperModel.Transform = new MatrixTransform3D(last.GumTransformation);
                        }
                        else
                        {
                            if(last.EndBiteJumpStage && !lastAligner)
                            {
                                // Until the slider reaches its maximum, an end bite-jump stage
                                // keeps the gum at the first pose, so there are no intermediate
                                // positions.
                                this.UpperModel.Transform = new MatrixTransform3D(first.GumTransformation);
                            }
                            else
                            {
                                // In the ordinary case the gum is interpolated with the step
                                // counts computed above.
                                this.UpperModel.Transform = GarroTors.GetDividedTransform3DGroup(new MatrixTransform3D(first.GumTransformation),
                                                                              new MatrixTransform3D(last.GumTransformation), total_steps, current_step);
                            }
                        }
                    }
                }
            }

            // Lower Model
            var lower_visual = this.AllVisuals.OfType<ToothGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower);
            // Returning here still restores cutting, but the upper transform set above stays
            // applied while the remaining updates are skipped.
            if (lower_visual == null)
            {
                this.mainWindow.cuttingGroup.IsEnabled = cutting_was_enabled;
                return;
            }

            // The lower arch follows the same rules as the upper arch, with its own section but
            // the same lastAligner flag taken from the sliders.
            int lower_section = this.ModelStatus.GetSection(lower_visual);
            if (lower_visual.Aligners.ContainsKey(0))
            {
                var first = lower_visual.Aligners[0];
                var last = lower_visual.Aligners.Where(p => p.IsSetup).OrderByDescending(p => p.Key).FirstOrDefault();

                if (last != null)
                {
                    int final_section = last.Key;
                    // The same label rule applies, using the lower aligner labels, so the two
                    // arches can end at different stages.
                    if (!this.mainWindow.edit_mode && this.LowerAligners.Count > 0)
                    {
                        int label_number;
                        var numbered = this.LowerAligners.Where(p => int.TryParse(p.Value.FormattedText.Text, out label_number)).ToList();
                        if (numbered.Count > 0)
                            final_section = numbered.Max(p => int.Parse(p.Value.FormattedText.Text)) * 100;
                    }

                    if (first == last)
                    {
                        this.LowerModel.Transform = new MatrixTransform3D(first.GumTransformation);
                    }
                    else
                    {


                        int total_steps = final_section - first.Key;
                        int current_step = lower_section - first.Key;
                        if (current_step > total_steps)
                            current_step = total_steps;

                        if (last.StartBiteJumpAligner > 0 && !last.EndBiteJumpStage)
                        {
                            var check_aligner = first;
                            while (check_aligner != last)
                            {
                                int would_result = -1;
                                int.TryParse(lower_visual.GetAlignerNumber(check_aligner.Key), out would_result);
                                if (would_result >= last.StartBiteJumpAligner)
                                    break;

                                check_aligner = check_aligner.Next();
                            }

                            if (lower_section < check_aligner.Key)
                            {
                                this.LowerModel.Transform = new MatrixTransform3D(first.GumTransformation);
                            }
                            else
                            {
                                total_steps = final_section - check_aligner.Key;
                                current_step = lower_section - check_aligner.Key;
                                if (current_step > total_steps)
                                    current_step = total_steps;

                                this.LowerModel.Transform = GarroTors.GetDividedTransform3DGroup(new MatrixTransform3D(first.GumTransformation),
                                    new MatrixTransform3D(last.GumTransformation), total_steps, current_step);
                            }
                        }
                        else if(last.EndBiteJumpStage & lastAligner)
                        {
                            this.LowerModel.Transform = new MatrixTransform3D(last.GumTransformation);
                        }
                        else
                        {
                            if(last.EndBiteJumpStage && !lastAligner)
                            {
                                this.LowerModel.Transform = new MatrixTransform3D(first.GumTransformation);
                            }
                            else
                            {
                                this.LowerModel.Transform = GarroTors.GetDividedTransform3DGroup(new MatrixTransform3D(first.GumTransformation),
                                                                              new MatrixTransform3D(last.GumTransformation), total_steps, current_step);
                            }
                        }
                    }
                }
            }

            // Cutting is restored only after both arch transforms are set, matching the state it
            // had on entry.
            this.mainWindow.cuttingGroup.IsEnabled = cutting_was_enabled;

            this.mainWindow.UpdateSideView();
      
            // The occlusogram is drawn only when it is enabled and the section is 0 or at least
            // 100; for example, section 50 skips it.
            if (this.mainWindow.ViewPort1.Occlussogram && (ModelStatus.Section == 0 || ModelStatus.Section >= 100))
            {
                this.DownloadingStatus = "Calculating Occlusogram";
                this.mainWindow.StatusTb.Text = this.DownloadingStatus;

                // The background task waits 500 ms, then runs DrawOcclussogram synchronously on
                // the UI dispatcher, so the await ends only after drawing and the status text
                // stays on "Calculating" until then.
                await TaskEx.Run(() =>
                {
                    Thread.Sleep(500);

                    this.mainWindow.Dispatcher.Invoke(new Action(DrawOcclussogram));
                });

                // The status text is reset from the "Ready" resource once drawing completes.
                this.DownloadingStatus = this.mainWindow.FindResource("Ready").ToString();
                this.mainWindow.StatusTb.Text = this.DownloadingStatus;
            }

            // These overlay and table updates run after both gum transforms are in place.
            this.UpdateGumSections();
            this.UpdateTrimSections();
            this.UpdateReferencePoints();
            this.UpdateTableOfMovementsData();

            // A copied list is iterated, so the loop is unaffected if AddToFirst changes the
            // screen visual collection.
            foreach (var visual in viewport.GalronexScreenVisuals().OfType<WirePlaneGalronexVisual3D>().ToList())
            {
                visual.AddToFirst();
            }
           

            if (this.mainWindow.control.ShowSuperImposeCb.IsChecked.Value)
            {
                this.ShowSuperImpose();
            }

            this.ShowControls();

            // Manipulators are refreshed last, after controls are shown, over a copied list of all
            // base visuals.
            foreach(var visual in this.AllVisuals.OfType<BaseGalronexVisual3D>().ToList())
            {
                visual.UpdateManipulator();
            }
        }

        /// <summary>
        /// For each arch visual, stages run from initial_aligner to final_aligner in steps of 100;
        /// for example, 300 and 700 give 300, 400, 500, 600 and 700, and a final below the initial
        /// gives none. Each tooth of that arch gets a cached mesh moved by its aligner matrix for
        /// that stage. There is no await, so the work runs synchronously and the result is always
        /// true.
        /// </summary>
        private async Task<bool> BiteJumpBackupAligners(List<GalronexVisual3D> visuals, int initial_aligner, int final_aligner)
        {
            foreach (var visual in visuals.OfType<BaseGalronexVisual3D>())
            {
                // Arch and stage dictionaries are created on demand, so existing entries from
                // earlier calls are kept and only updated.
                if (!this.CurrentTeeth.ContainsKey(visual.ParentTheModel.Arch))
                    this.CurrentTeeth.Add(visual.ParentTheModel.Arch, new Dictionary<int, IDictionary<int, Tuple<DMesh3, Matrix3D>>>());

                for (int x = initial_aligner; x <= final_aligner; x += 100)
                {
                    if (!this.CurrentTeeth[visual.ParentTheModel.Arch].ContainsKey(x))
                        this.CurrentTeeth[visual.ParentTheModel.Arch].Add(x, new Dictionary<int, Tuple<DMesh3, Matrix3D>>());

                    foreach (var tooth_visual in visuals.OfType<ToothGalronexVisual3D>().Where(p => p.ParentTheModel.Arch == visual.ParentTheModel.Arch))
                    {
                        if (this.CurrentTeeth[visual.ParentTheModel.Arch][x].ContainsKey(tooth_visual.ADAToothIdIndex))
                        {
                            // A cached tooth is rebuilt only when its stored matrix differs from
                            // the aligner matrix for this stage; an equal matrix keeps the old
                            // mesh.
                            if (!tooth_visual.Aligners.FirstOrDefault(p => p.internal_key == x).Matrix3D.MatrixEquals(this.CurrentTeeth[visual.ParentTheModel.Arch][x][tooth_visual.ADAToothIdIndex].Item2))
                            {
                                var model = this.MainModelManager.Teeth.FirstOrDefault(p => p.Key == tooth_visual.ObjectId);
                                var src_model = model.Value;
                                var matrix3D = tooth_visual.Aligners.FirstOrDefault(p => p.internal_key == x).Matrix3D;

                                // The reduced model is used when present, otherwise the full
                                // model; its vertices are moved in a new DMesh3 built from it, not
                                // in the source model.
                                var reduced_src_mesh = src_model.ReducedModel != null ? new DMesh3(src_model.ReducedModel) : new DMesh3((DMesh3)src_model.Model);
                                foreach (var index in reduced_src_mesh.VertexIndices())
                                {
                                    Vector3d vertex = reduced_src_mesh.GetVertex(index);
                                    vertex = GarroTors.TransformVertex(vertex, matrix3D);
                                    reduced_src_mesh.SetVertex(index, vertex);
                                }
                                // The stored tuple keeps the matrix used, so the next call can
                                // tell whether this stage changed.
                                this.CurrentTeeth[visual.ParentTheModel.Arch][x][tooth_visual.ADAToothIdIndex] = new Tuple<DMesh3, Matrix3D>(reduced_src_mesh, matrix3D);
                            }
                        }
                        else if (!this.CurrentTeeth[visual.ParentTheModel.Arch][x].ContainsKey(tooth_visual.ADAToothIdIndex))
                        {
                            // A tooth with no entry for this stage goes through the same build as
                            // a rebuild, but its entry is added rather than replaced.
                            var model = this.MainModelManager.Teeth.FirstOrDefault(p => p.Key == tooth_visual.ObjectId);
                            var src_model = model.Value;
                            var matrix3D = tooth_visual.Aligners.FirstOrDefault(p => p.internal_key == x).Matrix3D;
                            var reduced_src_mesh = src_model.ReducedModel != null ? new DMesh3(src_model.ReducedModel) : new DMesh3((DMesh3)src_model.Model);
                            foreach (var index in reduced_src_mesh.VertexIndices())
                            {
                                Vector3d vertex = reduced_src_mesh.GetVertex(index);
                                vertex = GarroTors.TransformVertex(vertex, matrix3D);
                                reduced_src_mesh.SetVertex(index, vertex);
                            }

                            this.CurrentTeeth[visual.ParentTheModel.Arch][x].Add(tooth_visual.ADAToothIdIndex, new Tuple<DMesh3, Matrix3D>(reduced_src_mesh, matrix3D));
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// The aligner data is written as JSON to a temporary path with ".mor" appended, then
        /// posted as the multipart "file" field under the given file name to the portal upload
        /// endpoint for CaseID.
        /// </summary>
        public async Task UploadMorphFile(AlignersData alignerData, string fileName)
        {
            string json = JsonConvert.SerializeObject(alignerData);
            string tempName = Path.GetTempFileName() + ".mor";
            // The writer is closed before the file is reopened for reading, so all JSON is flushed
            // to disk before upload.
            StreamWriter sw = new StreamWriter(tempName);
            sw.Write(json);
            sw.Close();

            PortalCoreHttpClient httpClient = new PortalCoreHttpClient();

            // The multipart boundary is built from the current time in invariant culture, so its
            // format does not depend on the user's locale.
            var header = "Upload----" + (DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture));
            using (MultipartFormDataContent form = new MultipartFormDataContent(header))
            {
                {
                    // The file stream is owned by the StreamContent, which is disposed with the
                    // form when the using block ends.
                    StreamContent content = new StreamContent(new FileStream(tempName, FileMode.Open));
                    form.Add(content, "file", fileName);
                }
                // Failures to reach the portal and non-success replies are passed on to the
                // caller.
                var response = await httpClient.PostAsync("/api/public/UploadFile?caseId=" + CaseID, form);
                response.EnsureSuccessStatusCode();
            }
        }


        /// <summary>
        /// Same upload flow as the AlignersData overload, serializing a MorphFile instead.
        /// </summary>
        public async Task UploadMorphFile(MorphFile morphfile, string fileName)
        {
            // The MorphFile is serialized and written to its own temporary ".mor" file in the same
            // way.
            string json = JsonConvert.SerializeObject(morphfile);
            string tempName = Path.GetTempFileName() + ".mor";
            StreamWriter sw = new StreamWriter(tempName);
            sw.Write(json);
            sw.Close();

            PortalCoreHttpClient httpClient = new PortalCoreHttpClient();

            var header = "Upload----" + (DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture));
            using (MultipartFormDataContent form = new MultipartFormDataContent(header))
            {
                {
                    StreamContent content = new StreamContent(new FileStream(tempName, FileMode.Open));
                    form.Add(content, "file", fileName);
                }
                // Failures to reach the portal and non-success replies are passed on to the
                // caller, as in the other overload.
                var response = await httpClient.PostAsync("/api/public/UploadFile?caseId=" + CaseID, form);
                response.EnsureSuccessStatusCode();
            }
        }
    }
}
