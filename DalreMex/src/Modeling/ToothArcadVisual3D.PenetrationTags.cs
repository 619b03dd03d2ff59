/*
 * Measures how far a tooth overlaps, or stands apart from, its neighbour by casting rays from the
 * end band of its vertices into that neighbour. It finds that neighbour within the same arch, maps
 * aligner section keys to displayed aligner numbers and back, and builds, shows and clears a 3D
 * number tag for the tooth. GetPenetrationValue reads UI-owned geometry and transforms through the
 * Dispatcher, then works on copies. The tag methods share TagVisual, TagTransform and
 * TagManipulator: ShowTag and AddTag both take the tag text from GetAlignerNumber and place the
 * tag by combining TagTransform with the tooth's final transform, and CleanVisualTag clears all
 * three.
 */
using GarroLix;
using GarroLix.Tools;
using DalreMex.Aligners;
using DalreMex.Extensions;
using HelixToolkit.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace DalreMex.Modeling
{
    public partial class ToothGalronexVisual3D : GalronexVisual3D, IWireScrollable, ISuperImposable, ICloudSaveable
    {
        public HelixToolkit.Wpf.Viewport3DHelper.HitResult GetPenetrationValue(int section, bool mesial, bool spacing)
        {
            // The neighbour is the next tooth on the mesial side when mesial is true, otherwise
            // the next one on the distal side.
            ToothArcadVisual3D neighbourTooth = mesial ? GetMesialTooth() : GetDistalTooth();
            var transform = System.Windows.Media.Media3D.Matrix3D.Identity;
            // Transforms and geometry belong to the dispatcher thread, so they are read inside
            // Dispatcher.Invoke and only cloned values or copied lists are used afterwards.
            this.Dispatcher.Invoke(new Action(() => transform = this.FinalTransform3DBySection(section).Clone().Value));
            List<System.Windows.Media.Media3D.Point3D>? gInit = this.Dispatcher.Invoke(new Func<List<System.Windows.Media.Media3D.Point3D>>(() => Geometry.Positions.ToList()));
            // With no vertices there is nothing to cast from, so the result is null rather than a
            // hit.
            if(gInit == null || gInit.Count == 0)
            {
                return null;
            }
            var mesh = new System.Windows.Media.Media3D.MatrixTransform3D(this.Dispatcher.Invoke(new Func<System.Windows.Media.Media3D.Matrix3D>(() =>
                                                                                            GetAxisTransform3D(section).Value)))
;
            // Positions are moved into the frame of the section's axis transform by applying its
            // inverse, and the rest of the method treats Z in that frame as the axis toward the
            // neighbours: high Z on the mesial side, low Z on the distal side.
            var g = HelixToolkit.Wpf.Visual3DHelper.TransformGeometry(gInit, (Transform3D)mesh.Inverse).Geometry.ToMeshGeometry3D().Positions;
            // Distal measurement starts from the lowest-Z vertex and mesial from the highest-Z
            // vertex.
            var max = g.OrderBy(p => p.Z).First();
            if(mesial)
            {
                max = g.OrderByDescending(p => p.Z).First();
            }
            Matrix3D m = mesh.Value;
            // Ray direction is taken back out of the axis frame; the four cases are mesial without
            // spacing -Z, distal without spacing +Z, mesial with spacing +Z, distal with spacing
            // -Z, so spacing reverses whichever way the plain measurement would cast.
            Vector3D direction = mesh.Transform(new Vector3D(0, 0, 1));
            if (mesial)
            {
                direction = mesh.Transform(new Vector3D(0, 0, -1));
            }
            if(spacing)
            {
                direction = mesh.Transform(new Vector3D(0, 0, -1));
                if (mesial)
                {
                    direction = mesh.Transform(new Vector3D(0, 0, 1));
                }
            }
            var list = new List<HelixToolkit.Wpf.Viewport3DHelper.HitResult>();
            List<Point3D>? pointsByRow = null;
            if(mesial)
            {
                // Only a 0.5-unit band at the extreme end is used; for example, with a mesial max
                // Z of 10, vertices with Z of 9.5 or more are kept, and duplicates are dropped
                // first so each point casts one ray.
                pointsByRow = g.Distinct().Where(p => p.Z >= max.Z - 0.5).ToList();
            }
            else
            {
                pointsByRow = g.Distinct().Where(p => p.Z <= max.Z +0.5).ToList();
            }
            
            var visual = new ModelVisual3D();
            // The neighbour alone is placed under a temporary parent so the ray tests can hit
            // nothing but that tooth at this section.
            var toothVisual = this.MainViewModel.GetVisualIntoThread(neighbourTooth, section);
            visual.Children.Add(toothVisual);
            foreach (var item in pointsByRow)
            {
                // Each band point goes back from the axis frame with m and then through the
                // section's final transform, so rays start where the tooth sits at that section.
                var ip = transform.Transform(m.Transform(item));
                // Only the first hit along each ray counts, and points whose ray hits nothing add
                // no entry.
                var initialPoint = visual.FindRayHitsFast<Visual3D>(ip, direction, this).FirstOrDefault();
                if (initialPoint != null)
                {
                    // The ray origin is stored on the hit so callers can see which vertex produced
                    // the reported distance.
                    initialPoint.InitialPoint = ip;
                    list.Add(initialPoint);
                }
            }

            HelixToolkit.Wpf.Viewport3DHelper.HitResult? minDistance = null;
            
            // Without spacing the longest hit distance is returned, and with spacing the shortest;
            // if no ray hit, FirstOrDefault leaves the result null.
            if (!spacing)
            {
                minDistance = list.OrderByDescending(p => p.Distance).FirstOrDefault();
            }
            else
            {
                minDistance = list.OrderBy(p => p.Distance).FirstOrDefault();
            }
            return minDistance;
        }


        /// <summary>
        /// Picks the tooth in the same arch and quadrant, not extracted, with the smallest
        /// ToothIdIndex greater than this one; null when this tooth is last in its quadrant.
        /// </summary>
        public ToothArcadVisual3D GetDistalTooth()
        {
            ToothArcadVisual3D result = null;
            var d = MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().Where(p => p.ParentTheModel.Arch == this.ParentTheModel.Arch && !p.Extracted)
                .Where(p => p.ToothQuadrant == this.ToothQuadrant && p.ToothIdIndex > this.ToothIdIndex).OrderBy(p => p.ToothIdIndex).FirstOrDefault();
            if (d != null)
            {
                result = d;
            }
            return result;
        }
        /// <summary>
        /// Picks the same-quadrant, non-extracted tooth with the largest ToothIdIndex below this
        /// one. When none exists, it falls back to the lowest-index tooth of a different quadrant
        /// in the same arch, which reaches across to the other side.
        /// </summary>
        public ToothArcadVisual3D GetMesialTooth()
        {
            ToothArcadVisual3D result = null;
            var all = MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().Where(p => p.ParentTheModel.Arch == this.ParentTheModel.Arch && !p.Extracted);
            var i = all.Where(p => p.ToothQuadrant == this.ToothQuadrant && p.ToothIdIndex < this.ToothIdIndex).OrderByDescending(p => p.ToothIdIndex).FirstOrDefault();
            if (i == null)
            {
                // The comparison reads as (same quadrant) == false, so only teeth from other
                // quadrants qualify here.
                i = all.Where(p => p.ToothQuadrant == this.ToothQuadrant == false).OrderBy(p => p.ToothIdIndex).FirstOrDefault();
            }
            if (i != null)
            {
                result = i;
            }
            return result;
        }
        /// <summary>
        /// Turns a section key into the text shown on the tag: "" when there are no aligners, "*"
        /// when the key is absent from this arch's sections, otherwise a count of moving sections.
        /// </summary>
        public string? GetAlignerNumber(int item, bool returnLastAligner = false)
        {
            if (MainViewModel.Aligners == null)
            {
                return "";
            }
            IDictionary<int, AlignerSection> sections = ParentTheModel.Arch == Arches.Upper ? MainViewModel.Aligners.UpperArch : MainViewModel.Aligners.LowerArch;

            if (!sections.ContainsKey(item))
            {
                return "*";
            }
            // The aligner number is how many sections with a key up to item have positive Speed;
            // for keys 0,1,2,3 with speeds 0,2,0,1, item 3 gives 2.
            int i = sections.Where(p => p.Key <= item && p.Value.Speed > 0).Count();
            
            if(!returnLastAligner)
            {
                // In normal mode a section with non-zero Speed shows its number, a still section
                // that is not a setup shows nothing, and a still setup section shows "*".
                if (sections[item].Speed != 0 || sections[item].IsSetup == false)
                {
                    if(sections[item].Speed != 0)
                    {
                        return i.ToString();
                    }
                    else
                    {
                        return "";
                    }
                   
                }
                else
                {
                    return "*";
                }
            }
            // With returnLastAligner the count is returned even for a still section, giving the
            // number of the latest moving aligner at or before item.
            return i.ToString();
        }
        /// <summary>
        /// Reverses GetAlignerNumber by walking the moving sections and returning the key of the
        /// one whose position equals the number; for keys 0,1,2,3 with speeds 0,2,0,1, "2" yields
        /// key 3. It returns 0 when there are no aligners, for "*", or when the number is zero,
        /// negative or past the count.
        /// </summary>
        public int GetAlignerKey(string? alignerNumber)
        {
            if (MainViewModel.Aligners == null)
            {
                return 0;
            }
            if (alignerNumber == "*")
            {
                return 0;
            }
            // Any text that is not an integer, including the empty string GetAlignerNumber can
            // return, makes int.Parse throw here.
            int number = int.Parse(alignerNumber);

            IDictionary<int, AlignerSection> sections = ParentTheModel.Arch == Arches.Upper ? MainViewModel.Aligners.UpperArch : MainViewModel.Aligners.LowerArch;
            
            var j = 0;
            // Positions follow the dictionary's enumeration order, so this matches
            // GetAlignerNumber's key-based count only when sections enumerate in ascending key
            // order.
            foreach (var item in sections.Where(p => p.Value.Speed > 0))
            {
                j++;
                if(j == number)
                {
                    return item.Key;
                }
            }
            return 0;
        }
        /// <summary>
        /// Builds a billboard label from the given style values, with a transparent border and 5
        /// units of padding; the caller must add it to a scene to show it.
        /// </summary>
        public ArcadBillboardTextVisual3D GetText(object parent, Material material, int fontSize, FontFamily fontFamily, string text, Brush foreground, Brush background, double depthOffset, Point3D position)
        {
            var bill = new ArcadBillboardTextVisual3D(parent);
            bill.Material = material;
            bill.FontSize = fontSize;
            bill.FontFamily = fontFamily;
            bill.Text = text;
            bill.Foreground = foreground;
            bill.Background = background;
            bill.BorderBrush = new SolidColorBrush(Brushes.Transparent.Color);
            bill.DepthOffset = depthOffset;
            bill.Position = position;
            bill.Padding = new Thickness(5);
            return bill;
        }

        /// <summary>
        /// Calls Show on each attachment of this tooth in turn.
        /// </summary>
        public void UpdateAttachments()
        {
            foreach (var attachment in MyAttachments)
            {
                attachment.Show();
            }
        }

        /// <summary>
        /// Returns the centre of the tag model for text, measured without any transform, mapped
        /// through this tooth's TagTransform.
        /// </summary>
        public Point3D GetTranslationInTag(string text)
        {
            ModelVisual3D visual = MainViewModel.GetTag(text);
            Rect3D r1 = visual.FindBounds(Transform3D.Identity);

            var p1 = TagTransform.Transform(r1.GetCenter());
            return p1;
        }

        /// <summary>
        /// True when every attachment's Lingual value equals front, which includes a tooth with no
        /// attachments.
        /// </summary>
        public bool HasFreePositionForTag(bool front)
        {
            return !MyAttachments.Any(p => p.Lingual != front);
        }

        internal void ShowTag(bool visibility)
        {
            // Without a stored tag placement there is nothing to position, so nothing is shown or
            // removed.
            if (TagTransform == null)
            {
                return;
            }
            // Hiding removes the tag and its manipulator and unhooks the event handler, so a
            // dropped manipulator no longer calls back into this tooth.
            if (visibility == false || ShouldBeOnScreen != true)
            {
                if (MyContainer.Children.Contains(TagVisual))
                {
                    MyContainer.Children.Remove(TagVisual);
                }
                if (MyContainer.Children.Contains(this.TagManipulator))
                {
                    MyContainer.Children.Remove(this.TagManipulator);
                }
                TagVisual = null;
                if (TagManipulator != null)
                {
                    TagManipulator.Transform3DTransformed -= this.TagManipulator_Transform3DTransformed;
                    TagManipulator = null;
                }

                return;
            }
            // An existing tag is torn down before rebuilding, so repeated calls never leave two
            // tags in the container.
            if (TagVisual != null)
            {
                if (MyContainer.Children.Contains(TagVisual))
                {
                    MyContainer.Children.Remove(TagVisual);
                }
                if (MyContainer.Children.Contains(this.TagManipulator))
                {
                    MyContainer.Children.Remove(this.TagManipulator);
                }
                TagVisual = null;
                if (this.TagManipulator != null)
                {
                    this.TagManipulator.Transform3DTransformed -= this.TagManipulator_Transform3DTransformed;
                    this.TagManipulator = null;
                }
            }
            string? text = this.GetAlignerNumber(this.MainViewModel.ModelStatus.GetSection(this));
            // Sections without a displayable number get no tag.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            TagVisual = this.MainViewModel.GetTag(text);
            if (TagTransform != null)
            {
                // The stored placement is applied, and TagTransform is then replaced by a clone so
                // later combining with the tooth transform does not change the saved placement.
                TagVisual.Transform = TagTransform;
            }
            this.MyContainer.Children.Add(TagVisual);
            TagTransform = TagVisual.Transform.Clone();
            // A manipulator is added only in section 0, in edit mode, when this tooth is the first
            // selected tooth and no manipulator of it is already in the container.
            if (this.MainViewModel.ModelStatus.Section == 0)
            {
                if (this.MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().Where(p => p.IsSelected).FirstOrDefault() != null)
                {
                    if (this.MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().Where(p => p.IsSelected).FirstOrDefault().ToothId == ToothId && !this.MyContainer.Children.Contains(TagManipulator) && this.MainWindow.edit_mode == true)
                    {
                        TagManipulator = new CombinedManipulator(this.Content, true, true, true, true, true, true, 1.15);
                        TagManipulator.Position = TagVisual.Content.Bounds.GetCenter();
                        TagManipulator.Pivot = TagVisual.Content.Bounds.GetCenter();
                        TagManipulator.TargetTransform = TagVisual.Transform;
                        TagManipulator.Bind(TagVisual);
                        TagManipulator.Transform3DTransformed += this.TagManipulator_Transform3DTransformed;
                        this.MyContainer.Children.Add(TagManipulator);
                    }
                }
            }
            // The tag's final transform is its own placement followed by the tooth's final
            // transform, so the tag moves with the tooth.
            TagVisual.Transform = Transform3DHelper.CombineTransform(this.TagTransform, GetFinalTransform3D());

        }

        internal void AddTag()
        {
            if (TagVisual == null)
            {
                return;
            }
            var previousTransformed = MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().Where(p => p.ParentTheModel.Arch == this.ParentTheModel.Arch && p.TagTransform != null && p.TagTransform != Transform3D.Identity && p.ObjectId != this.ObjectId);
            if (TagVisual == null && previousTransformed.Any())
            {
                foreach (var item in previousTransformed)
                {
                    if (MainWindow.ViewPort1.Children.Contains(item.TagManipulator))
                    {
                        MainWindow.ViewPort1.Children.Remove(item.TagManipulator);
                    }
                    if (MainWindow.ViewPort1.Children.Contains(item.TagVisual))
                    {
                        MainWindow.ViewPort1.Children.Remove(item.TagVisual);
                    }
                    item.TagVisual = null;
                    item.TagTransform = null;
                    item.TagManipulator = null;
                }
            }

            // As in ShowTag, no text means no new tag model is built.
            string? text = this.GetAlignerNumber(this.MainViewModel.ModelStatus.GetSection(this));
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            var model = this.MainViewModel.GetTag(text);
            if (TagTransform != null)
            {
                model.Transform = TagTransform;
            }
            else
            {
                // With no saved placement, the tag is turned 90 degrees about X and then -90
                // degrees about Y, each around its own centre, and then moved so its centre lands
                // on the centre of the tooth's bounds.
                model.Transform = Transform3DHelper.CombineTransform(model.Transform, new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), 90), (model.FindBounds(Transform3D.Identity)).GetCenter()));
                model.Transform = Transform3DHelper.CombineTransform(model.Transform, new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), -90), (model.FindBounds(Transform3D.Identity)).GetCenter()));
                model.Transform = Transform3DHelper.CombineTransform(model.Transform, new TranslateTransform3D(GetBounds().GetCenter() - (model.FindBounds(Transform3D.Identity)).GetCenter()));
            }

            if (this.TagVisual == null)
            {
                TagVisual = model;
                var manipulator = new CombinedManipulator(this.Content, true, true, true, true, true, true, 1.15);
                manipulator.Position = model.Content.Bounds.GetCenter();
                manipulator.Pivot = model.Content.Bounds.GetCenter();
                manipulator.TargetTransform = model.Transform;
                TagTransform = TagVisual.Transform.Clone();
                manipulator.Bind(model);
                manipulator.Transform3DTransformed += this.TagManipulator_Transform3DTransformed;
                TagManipulator = manipulator;
                MyContainer.Children.Add(model);
                if (this.MainViewModel.ModelStatus.Section == 0 && MainWindow.edit_mode == true)
                {
                    MainWindow.ViewPort1.Children.Add(manipulator);
                }
            }
            else
            {
                // A new model with no transform, or only the identity, takes over the current
                // tag's transform so its position is kept.
                if (model.Transform == null || model.Transform.Value == Matrix3D.Identity)
                {
                    model.Transform = TagVisual.Transform;
                }
                // The existing manipulator is rebound to the new model, and the old tag is removed
                // from the container before the new one is added.
                this.TagManipulator.Position = model.Content.Bounds.GetCenter();
                this.TagManipulator.Pivot = model.Content.Bounds.GetCenter();
                this.TagManipulator.TargetTransform = model.Transform;
                this.TagManipulator.Bind(model);
                this.MyContainer.Children.Remove(TagVisual);
                this.MyContainer.Children.Add(model);
                TagVisual = model;
                // The manipulator belongs in the viewport only in section 0; these two checks add
                // or remove it so it matches the current section.
                if (MainViewModel.ModelStatus.Section == 0 && !MainWindow.ViewPort1.Children.Contains(TagManipulator))
                {
                    MainWindow.ViewPort1.Children.Add(TagManipulator);
                }
                if (MainViewModel.ModelStatus.Section != 0 && MainWindow.ViewPort1.Children.Contains(TagManipulator))
                {
                    MainWindow.ViewPort1.Children.Remove(TagManipulator);
                }
                TagVisual.Transform = Transform3DHelper.CombineTransform(this.TagTransform, GetFinalTransform3D());
            }
            // When the tooth should not be on screen, the tag and manipulator are taken out of the
            // viewport again after being placed.
            if(ShouldBeOnScreen == false)
            {
                if (MainWindow.ViewPort1.Children.Contains(TagVisual))
                {
                    MainWindow.ViewPort1.Children.Remove(TagVisual);
                }
                if (MainWindow.ViewPort1.Children.Contains(TagManipulator))
                {
                    MainWindow.ViewPort1.Children.Remove(TagManipulator);
                }
            }
        }

        /// <summary>
        /// Clearing TagTransform as well means ShowTag will return at once until a placement is set
        /// again.
        /// </summary>
        internal void CleanVisualTag()
        {
            if (MyContainer.Children.Contains(TagManipulator))
            {
                MyContainer.Children.Remove(TagManipulator);
            }
            if (MyContainer.Children.Contains(TagVisual))
            {
                MyContainer.Children.Remove(TagVisual);
            }
            TagVisual = null;
            TagTransform = null;
            if (TagManipulator != null)
            {
                TagManipulator.Transform3DTransformed -= this.TagManipulator_Transform3DTransformed;
                TagManipulator = null;
            }
        }
    }
}
