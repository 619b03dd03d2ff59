/*
 * Places bar and slot meshes for a jaw model in two ways. IntersectSTLSlot moves a slot mesh to a
 * point on the jaw and carves it out of the jaw with a boolean subtraction. The
 * move…ToAlignerPosition methods and ComputeMovementBarToTransform3D do not change any mesh; they
 * return a 4x4 matrix made from a position plus turns about X, Y and Z. Each of these builds three
 * rotation matrices from radian angles and a translation matrix from the position, then multiplies
 * them in the same fixed order. The methods share no state; each one reads only its arguments and
 * the jaw model it wraps.
 */
using GarroLix.Common;
using GarroLix.Tools;
using geometry3Sharp;
using geometry3Sharp.math;
using g3;
using System;
using System.Windows.Media.Media3D;

namespace GarroTor
{
    public static partial class GarroTors
    {
        /// <summary>
        /// Turns and shifts the caller's slot mesh in place, then replaces mesh.Model with the jaw
        /// minus the slot. Nothing happens unless the jaw position is already known or can be
        /// found. position is passed by value, so the extra_h offsets added here never reach the
        /// caller.
        /// </summary>
        public static void IntersectSTLSlot(JawModel mesh, DMesh3 slot, Vector3d position)
        {
            // Gap pushed along the working axis, away from the jaw side given by the sign of
            // y_pos, z_pos or x_pos, before the slot is moved.
            double extra_h = 0.25;
            // These bounds are taken before any transform, so the first Rotate turns about the
            // slot's original center, and Height, Depth or Width is the slot's untouched extent.
            var box = BoundsUtil.Bounds(slot);
            double angle;
            Vector3d translate = Vector3d.Zero;
            Quaterniond rotation = Quaterniond.Zero;
            // Tries to locate the jaw only once, because the position_founded flag is cached on
            // the model. If the lookup still fails, the method returns with slot and model
            // unchanged.
            if (!mesh.position_founded)
                mesh.position_founded = mesh._GetMeshPosition();
            if (mesh.position_founded)
            {
                // mesh.axis picks the axis that is offset and carved along: 1 works along y, 2
                // along z, and any other value along x.
                switch (mesh.axis)
	            {
                    // Both x_pos branches below set the same values, so only the sign of y_pos
                    // changes the outcome in this case.
                    case 1:
                        if (mesh.x_pos == 0)
                        {
                            if (mesh.y_pos > 0)
                            {
                                // Positive side: position moves up by extra_h and the slot flips
                                // 180° about X. The shift then drops it by its height. Example:
                                // position.y 10 and box.Height 3 give position.y 10.25 and
                                // translate.y 7.25.
                                position = new Vector3d(position.x, position.y + extra_h, position.z);
                                angle = Math.PI;
                                // geometry3Sharp's Quaterniond takes the angle in degrees, hence
                                // the radian-to-degree factor; π becomes 180°.
                                rotation = new Quaterniond(Vector3d.AxisX, angle * 180 / Math.PI);
                                translate = new Vector3d(position.x, position.y - box.Height, position.z);
                            }
                            else
                            {
                                // Negative or zero side: position moves down by extra_h and the
                                // angle is 0, so the quaternion turns nothing. The shift is the
                                // adjusted position itself, with no height correction.
                                position = new Vector3d(position.x, position.y - extra_h, position.z);
                                translate = new Vector3d(position.x, position.y, position.z);
                                angle = 0;
                                rotation = new Quaterniond(Vector3d.AxisX, angle * 180 / Math.PI);
                            }
                        }
                        else
                        {
                            if (mesh.y_pos > 0)
                            {
                                position = new Vector3d(position.x, position.y + extra_h, position.z);
                                angle = Math.PI;
                                rotation = new Quaterniond(Vector3d.AxisX, angle * 180 / Math.PI);
                                translate = new Vector3d(position.x, position.y - box.Height, position.z);
                            }
                            else
                            {
                                position = new Vector3d(position.x, position.y - extra_h, position.z);
                                translate = new Vector3d(position.x, position.y, position.z);
                                angle = 0;
                                rotation = new Quaterniond(Vector3d.AxisX, angle * 180 / Math.PI);
                            }
                        }
                        // Rotate must come before Translate: it turns about the center of the
                        // bounds taken before the move, and after the move that point is no longer
                        // the slot's center.
                        MeshTransforms.Rotate(slot, box.Center, rotation);
                        // Translate adds the vector to every vertex, so translate is an offset
                        // from the slot's own coordinates and not a target point for its center.
                        MeshTransforms.Translate(slot, translate);
                        // A further 180° turn about Y is made only when both z_pos and y_pos are
                        // positive. Bounds are taken again first so the turn is about the moved
                        // slot's center and leaves it in place.
                        if (mesh.z_pos > 0 && mesh.y_pos > 0)
                        {
                            box = BoundsUtil.Bounds(slot);
                            double angle2 = Math.PI;
                            rotation = new Quaterniond(Vector3d.AxisY, angle2 * 180 / Math.PI);
                            MeshTransforms.Rotate(slot, box.Center, rotation);
                        }

                        // This case uses the blend field builder with 128 as its numeric argument.
                        // Cases 2 and default use meshToImplicitF with 32 and 1E-4.
                        BoundedImplicitFunction3d field1 = meshToBlendImplicitF(mesh.Model, 128);
                        BoundedImplicitFunction3d field2 = meshToBlendImplicitF(slot, 128);
                        // ImplicitDifference3d is A minus B, so the new surface is the jaw with
                        // the slot's volume removed. It is meshed again at the same number as the
                        // fields.
                        DMesh3 dMesh31 = generateMeshF(new ImplicitDifference3d() { A = field1, B = field2 }, 128);
                        // The carved mesh replaces the model outright; earlier references to
                        // mesh.Model still point to the old mesh.
                        mesh.Model = new DMesh3Splitteable(dMesh31, true);
                        break;
                    // Same pattern as case 1 along z, keyed on z_pos. Here the negative side also
                    // shifts by the slot's depth, but in the opposite direction.
                    case 2:
                        if (mesh.x_pos == 0)
                        {
                            if (mesh.z_pos > 0)
                            {
                                position = new Vector3d(position.x, position.y, position.z + extra_h);
                                angle = Math.PI;
                                rotation = new Quaterniond(Vector3d.AxisX, angle * 180 / Math.PI);
                                // Example: position.z 5 and box.Depth 2 give position.z 5.25 and
                                // translate.z 3.25.
                                translate = new Vector3d(position.x, position.y, position.z - box.Depth);
                            }
                            else
                            {
                                position = new Vector3d(position.x, position.y, position.z - extra_h);
                                angle = 0;
                                rotation = new Quaterniond(Vector3d.AxisX, angle * 180 / Math.PI);
                                // Unlike case 1, the negative side adds box.Depth. Example:
                                // position.z 5 and depth 2 give position.z 4.75 and translate.z
                                // 6.75.
                                translate = new Vector3d(position.x, position.y, position.z + box.Depth);
                            }
                        }
                        else
                        {
                            if (mesh.z_pos > 0)
                            {
                                position = new Vector3d(position.x, position.y, position.z + extra_h);
                                angle = Math.PI;
                                rotation = new Quaterniond(Vector3d.AxisX, angle * 180 / Math.PI);
                                translate = new Vector3d(position.x, position.y, position.z - box.Depth);
                            }
                            else
                            {
                                position = new Vector3d(position.x, position.y, position.z - extra_h);
                                angle = 0;
                                rotation = new Quaterniond(Vector3d.AxisX, angle * 180 / Math.PI);
                                translate = new Vector3d(position.x, position.y, position.z + box.Depth);
                            }
                        }
                        MeshTransforms.Rotate(slot, box.Center, rotation);
                        MeshTransforms.Translate(slot, translate);
                        // The extra Y flip here depends only on z_pos, not on y_pos as in case 1.
                        if (mesh.z_pos > 0)
                        {
                            box = BoundsUtil.Bounds(slot);
                            double angle2 = Math.PI;
                            rotation = new Quaterniond(Vector3d.AxisY, angle2 * 180 / Math.PI);
                            MeshTransforms.Rotate(slot, box.Center, rotation);
                        }

                        // The jaw and the slot are both turned into fields with the same
                        // arguments, so the difference is taken on matching fields.
                        BoundedImplicitFunction3d field3 = meshToImplicitF(mesh.Model, 32, 1E-4);
                        BoundedImplicitFunction3d field4 = meshToImplicitF(slot, 32, 1E-4);
                        DMesh3 dMesh32 = generateMeshF(new ImplicitDifference3d() { A = field3, B = field4 }, 32);
                        mesh.Model = new DMesh3Splitteable(dMesh32, true);
                        break;
                    // Any axis value other than 1 or 2 works along x and uses the sign of x_pos.
                    // Both y_pos branches below set the same values.
                    default:
                        if (mesh.y_pos == 0)
                        {
                            if (mesh.x_pos > 0)
                            {
                                position = new Vector3d(position.x + extra_h, position.y, position.z);
                                angle = Math.PI;
                                rotation = new Quaterniond(Vector3d.AxisX, angle * 180 / Math.PI);
                                // Example: position.x 8 and box.Width 4 give position.x 8.25 and
                                // translate.x 4.25.
                                translate = new Vector3d(position.x - box.Width, position.y, position.z);
                            }
                            else
                            {
                                position = new Vector3d(position.x - extra_h, position.y, position.z);
                                angle = 0;
                                rotation = new Quaterniond(Vector3d.AxisX, angle * 180 / Math.PI);
                                // The negative side adds the width. Example: position.x 8 and
                                // width 4 give position.x 7.75 and translate.x 11.75.
                                translate = new Vector3d(position.x + box.Width, position.y, position.z);
                            }
                        }
                        else
                        {
                            if (mesh.x_pos > 0)
                            {
                                position = new Vector3d(position.x + extra_h, position.y, position.z);
                                angle = Math.PI;
                                rotation = new Quaterniond(Vector3d.AxisX, angle * 180 / Math.PI);
                                translate = new Vector3d(position.x - box.Width, position.y, position.z);
                            }
                            else
                            {
                                position = new Vector3d(position.x - extra_h, position.y, position.z);
                                angle = 0;
                                rotation = new Quaterniond(Vector3d.AxisX, angle * 180 / Math.PI);
                                translate = new Vector3d(position.x + box.Width, position.y, position.z);
                            }
                        }
                        MeshTransforms.Rotate(slot, box.Center, rotation);
                        MeshTransforms.Translate(slot, translate);
                        // As in case 2, the extra 180° turn about Y depends only on z_pos.
                        if (mesh.z_pos > 0)
                        {
                            box = BoundsUtil.Bounds(slot);
                            double angle2 = Math.PI;
                            rotation = new Quaterniond(Vector3d.AxisY, angle2 * 180 / Math.PI);
                            MeshTransforms.Rotate(slot, box.Center, rotation);
                        }

                        BoundedImplicitFunction3d field5 = meshToImplicitF(mesh.Model, 32, 1E-4);
                        BoundedImplicitFunction3d field6 = meshToImplicitF(slot, 32, 1E-4);
                        // The slot is subtracted with the same 32-based field and mesh arguments
                        // as case 2.
                        DMesh3 dMesh33 = generateMeshF(new ImplicitDifference3d() { A = field5, B = field6 }, 32);
                        mesh.Model = new DMesh3Splitteable(dMesh33, true);
                        break;
                }
            }
        }

        /// <summary>
        /// Builds the placement transform for this bar make. The rotations and translation depend
        /// only on the arch, the offsets and the slot center; the bar mesh itself is not changed.
        /// It returns false when no slot position is found on the jaw.
        /// </summary>
        public static bool moveStarBarToAlignerPosition(DMesh3 model, ref DMesh3 bar, Arches arch, double off_x, double cut_point_y, double off_z, out Matrix4f transform)
        {
            // The x and z of the position come from the slot center found on a JawModel built
            // around model, plus the offsets. y is cut_point_y taken as an absolute value.
            double slanted_angle = 0;
            double extra_h = 0.25;
            Vector3d center;
            JawModel mesh = new JawModel(model);
            // GetSTLSlotPosition fills center and slanted_angle. Its boolean becomes the return
            // value, while the transform is built whatever it returns.
            bool slot = GetSTLSlotPosition(mesh, extra_h, out center, out slanted_angle);
            const double PI = Math.PI;
            Vector3d pos;
            double sAngle = 0;
            double mAngle = 0;
            double fAngle = 0;

            // Upper and lower differ only in the sign of the X turn: −90° for upper, +90° for
            // lower. Both use −90° about Y and no turn about Z.
            if (arch == Arches.Upper)
            {
                pos = new Vector3d(center.x + off_x, cut_point_y, center.z + off_z);
                sAngle = -PI/2;
                mAngle = -PI / 2;
                fAngle = 0;
            }
            else
            {
                pos = new Vector3d(center.x + off_x, cut_point_y, center.z + off_z);
                sAngle = PI/2;
                mAngle = -PI / 2;
                fAngle = 0;
            }

            Quaterniond rotationX = Quaterniond.Zero, rotationY = Quaterniond.Zero, rotationZ = Quaterniond.Zero;

            rotationX = new Quaterniond(Vector3d.AxisX, sAngle * 180 / PI); // rotation Superior or Inferior
            rotationY = new Quaterniond(Vector3d.AxisY, mAngle * 180 / PI); // rotation front or back
            rotationZ = new Quaterniond(Vector3d.AxisZ, fAngle * 180 / PI); // rotation flat on surface or bent to surface shape

            // MatrixTransform.rotate is given the angle in radians, cast to float, unlike the
            // Quaterniond constructor, which takes degrees.
            Matrix4f rotation_matrix_superiorinferior = MatrixTransform.rotate((float)sAngle, Vector3f.AxisX);
            Matrix4f rotation_matrix_frontback = MatrixTransform.rotate((float)mAngle, Vector3f.AxisY);
            Matrix4f rotation_matrix_flatsurface = MatrixTransform.rotate((float)fAngle, Vector3f.AxisZ);

            // The translation matrix holds the final position. Since pos is cast to Vector3f, its
            // coordinates lose double precision.
            Matrix4f table_matrix = MatrixTransform.translate(Matrix4f.Identity, (Vector3f)pos);
            
            // Matrix products do not commute, so this X·Y·Z·translate order fixes the result.
            // Every placement method here uses the same order.
            transform = rotation_matrix_superiorinferior * rotation_matrix_frontback * rotation_matrix_flatsurface * table_matrix;

            return slot;
        }


        public static bool moveParaSolidToAlignerPosition(DMesh3 model, ref DMesh3 bar, Arches arch, double off_x,
                                                   double cut_point_y, double off_z, out Matrix4f transform)
        {
            // Builds the same matrix as moveStarBarToAlignerPosition, from the same inputs, angles
            // and multiplication order.
            double slanted_angle = 0;
            double extra_h = 0.25;
            Vector3d center;
            JawModel mesh = new JawModel(model);
            bool slot = GetSTLSlotPosition(mesh, extra_h, out center, out slanted_angle);
            const double PI = Math.PI;
            Vector3d pos;

            double sAngle = 0;
            double mAngle = 0;
            double fAngle = 0;

            if (arch == Arches.Upper)
            {
                pos = new Vector3d(center.x + off_x, cut_point_y , center.z + off_z);
                sAngle = -PI/2;
                mAngle = -PI / 2;
                fAngle = 0;
            }
            else
            {
                pos = new Vector3d(center.x + off_x, cut_point_y, center.z + off_z);
                sAngle = PI/2;
                mAngle = -PI / 2;
                fAngle = 0;
            }
            
            Quaterniond rotationX = Quaterniond.Zero, rotationY = Quaterniond.Zero, rotationZ = Quaterniond.Zero;
            
            rotationX = new Quaterniond(Vector3d.AxisX, sAngle * 180 / PI); // rotation Superior or Inferior
            rotationY = new Quaterniond(Vector3d.AxisY, mAngle * 180 / PI); // rotation front or back
            rotationZ = new Quaterniond(Vector3d.AxisZ, fAngle * 180 / PI); // rotation flat on surface or bent to surface shape

            Matrix4f rotation_matrix_superiorinferior = MatrixTransform.rotate((float)sAngle, Vector3f.AxisX);
            Matrix4f rotation_matrix_frontback = MatrixTransform.rotate((float)mAngle, Vector3f.AxisY);
            Matrix4f rotation_matrix_flatsurface = MatrixTransform.rotate((float)fAngle, Vector3f.AxisZ);

            Matrix4f table_matrix = MatrixTransform.translate(Matrix4f.Identity, (Vector3f)pos);

            transform = rotation_matrix_superiorinferior * rotation_matrix_frontback * rotation_matrix_flatsurface * table_matrix;

            return slot;
        }
        
        public static bool moveSelsaNoBarToAlignerPosition(DMesh3 model, DMesh3 bar, Arches arch, double off_x, double cut_point_y, double off_z, out Matrix4f transform)
        {
            // Needs no slot search; x comes from model.Center, and the method always returns true.
            Vector3d center = model.Center;
            AxisAlignedBox3d model_box = BoundsUtil.Bounds(model);
            AxisAlignedBox3d bar_box = BoundsUtil.Bounds(bar);
            const double PI = Math.PI;
            // Compares the model's top in z with the bar's top in y. After the ±90° turn about X,
            // the bar's y axis lies along z. Example: model_box.Max.z 12 and bar_box.Max.y 2 give
            // extra_h 10.
            double extra_h = model_box.Max.z - bar_box.Max.y;
            Vector3d pos;
            double sAngle = 0;
            double mAngle = 0;
            double fAngle = 0;

            if (arch == Arches.Upper)
            {
                // z is off_z plus extra_h only; the model center's z is not added. With the
                // numbers above and off_z 1, pos.z is 11.
                pos = new Vector3d(center.x + off_x, cut_point_y , off_z + extra_h );
                sAngle = -PI / 2;
                // The upper arch adds a 180° turn about Y, and the lower arch has none, unlike the
                // −90° about Y used by the Star and ParaSolid placements.
                mAngle = PI;
                fAngle = 0;
            }
            else
            {
                pos = new Vector3d(center.x + off_x, cut_point_y, off_z + extra_h );
                sAngle = PI / 2;
                mAngle = 0;
                fAngle = 0;
            }
            Quaterniond rotationX,rotationY,rotationZ;

            Matrix4f rotation_matrix_superiorinferior = MatrixTransform.rotate((float)sAngle, Vector3f.AxisX);
            Matrix4f rotation_matrix_frontback = MatrixTransform.rotate((float)mAngle, Vector3f.AxisY);
            Matrix4f rotation_matrix_flatsurface = MatrixTransform.rotate((float)fAngle, Vector3f.AxisZ);

            Matrix4f table_matrix = MatrixTransform.translate(Matrix4f.Identity, (Vector3f)pos);
            
            // Same X·Y·Z·translate order as the other placements, so only the angles and pos
            // differ between methods.
            transform = rotation_matrix_superiorinferior * rotation_matrix_frontback * rotation_matrix_flatsurface * table_matrix;

            return true;
        }

        public static bool moveWelteraBarToAlignerPosition(DMesh3 model, DMesh3 bar, Arches arch, double off_x, double cut_point_y, double off_z, out Matrix4f transform)
        {
            // Builds the same position, angles and return value as
            // moveSelsaNoBarToAlignerPosition.
            Vector3d center = model.Center;
            AxisAlignedBox3d model_box = BoundsUtil.Bounds(model);
            AxisAlignedBox3d bar_box = BoundsUtil.Bounds(bar);
            const double PI = Math.PI;
            double extra_h = model_box.Max.z - bar_box.Max.y;
            Vector3d pos;
            double sAngle = 0;
            double mAngle = 0;
            double fAngle = 0;

            if(arch == Arches.Upper)
            {
                pos = new Vector3d(center.x  + off_x, cut_point_y, off_z + extra_h );
                sAngle = -PI / 2;
                mAngle = PI;
                fAngle = 0;
            }
            else
            {
                pos = new Vector3d(center.x + off_x, cut_point_y, off_z + extra_h );
                sAngle = PI / 2;
                mAngle = 0;
                fAngle = 0;
            }
            
            Quaterniond rotationX, rotationY, rotationZ;

            Matrix4f rotation_matrix_superiorinferior = MatrixTransform.rotate((float)sAngle, Vector3f.AxisX);
            Matrix4f rotation_matrix_frontback = MatrixTransform.rotate((float)mAngle, Vector3f.AxisY);
            Matrix4f rotation_matrix_flatsurface = MatrixTransform.rotate((float)fAngle, Vector3f.AxisZ);

            Matrix4f table_matrix = MatrixTransform.translate(Matrix4f.Identity, (Vector3f)pos);
            
            transform = rotation_matrix_superiorinferior * rotation_matrix_frontback * rotation_matrix_flatsurface * table_matrix;

            return true;
        }

        public static bool moveRalneNoToAlignerPosition(DMesh3 model, DMesh3 bar, Arches arch, double off_x, double cut_point_y, double off_z, out Matrix4f transform)
        {
            double slanted_angle = 0;
            double extra_h = 0.25;
            Vector3d center;
            JawModel mesh = new JawModel(model);
            center = model.Center;
            // Because center is an out argument, GetSTLSlotPosition overwrites it, so x comes from
            // the slot center and not from model.Center.
            bool slot = GetSTLSlotPosition(mesh, extra_h, out center, out slanted_angle);
            AxisAlignedBox3d model_box = BoundsUtil.Bounds(model);
            AxisAlignedBox3d bar_box = BoundsUtil.Bounds(bar);
            const double PI = Math.PI;
            // Same height as extra_h in the Selsa placement: the model's top z minus the bar's top
            // y.
            double pillar_h = model_box.Max.z - bar_box.Max.y;
            Vector3d pos;
            double sAngle = 0;
            double mAngle = 0;
            double fAngle = 0;

            if (arch == Arches.Upper)
            {
                // z is off_z plus pillar_h, with no slot-center z. The angles match the Selsa
                // placement: 180° about Y for upper, none for lower.
                pos = new Vector3d(center.x + off_x, cut_point_y, off_z + pillar_h);
                sAngle = -PI / 2;
                mAngle = PI;
                fAngle = 0;
            }
            else
            {
                pos = new Vector3d(center.x + off_x, cut_point_y, off_z + pillar_h );
                sAngle = PI / 2;
                mAngle = 0;
                fAngle = 0;
            }
           
            Quaterniond rotationX, rotationY, rotationZ;

            Matrix4f rotation_matrix_superiorinferior = MatrixTransform.rotate((float)sAngle, Vector3f.AxisX);
            Matrix4f rotation_matrix_frontback = MatrixTransform.rotate((float)mAngle, Vector3f.AxisY);
            Matrix4f rotation_matrix_flatsurface = MatrixTransform.rotate((float)fAngle, Vector3f.AxisZ);

            Matrix4f table_matrix = MatrixTransform.translate(Matrix4f.Identity, (Vector3f)pos);
            
            transform = rotation_matrix_superiorinferior * rotation_matrix_frontback * rotation_matrix_flatsurface * table_matrix;

            // Returns whether a slot position was found, while transform is always set.
            return slot;
        }
        
        public static bool moveNewPridedorBarToAlignerPosition(DMesh3 model, DMesh3 bar, Arches arch, double off_x, double cut_point_y, double off_z, out Matrix4f transform)
        {
            double slanted_angle = 0;
            double extra_h = 0.25;
            Vector3d center;
            JawModel mesh = new JawModel(model);
            center = model.Center;
            // Here the slot center supplies both x and z, and the bar's bounds are not read.
            bool slot = GetSTLSlotPosition(mesh, extra_h, out center, out slanted_angle);
            const double PI = Math.PI;
            Vector3d pos;
            double sAngle = 0;
            double mAngle = 0;
            double fAngle = 0;

            if (arch == Arches.Upper)
            {
                // Example: center.z 6 and off_z 1 give pos.z 7. The angles match the Selsa
                // placement.
                pos = new Vector3d(center.x + off_x, cut_point_y , off_z + center.z);
                sAngle = -PI / 2;
                mAngle = PI;
                fAngle = 0;
            }
            else
            {
                pos = new Vector3d(center.x + off_x, cut_point_y, off_z + center.z);
                sAngle = PI / 2;
                mAngle = 0;
                fAngle = 0;
            }
           
            Quaterniond rotationX, rotationY, rotationZ;

            Matrix4f rotation_matrix_superiorinferior = MatrixTransform.rotate((float)sAngle, Vector3f.AxisX);
            Matrix4f rotation_matrix_frontback = MatrixTransform.rotate((float)mAngle, Vector3f.AxisY);
            Matrix4f rotation_matrix_flatsurface = MatrixTransform.rotate((float)fAngle, Vector3f.AxisZ);

            Matrix4f table_matrix = MatrixTransform.translate(Matrix4f.Identity, (Vector3f)pos);
            
            transform = rotation_matrix_superiorinferior * rotation_matrix_frontback * rotation_matrix_flatsurface * table_matrix;
            
            return slot;
        }

        public static bool moveLanreNorBarToAlignerPosition(DMesh3 model, DMesh3 bar, Arches arch, double off_x, double cut_point_y, double off_z, out Matrix4f transform)
        {
            double slanted_angle = 0;
            double extra_h = 0.25;
            Vector3d center;
            JawModel mesh = new JawModel(model);
            center = model.Center;
            // Like NewPridedor, x and z come from the slot center. The bar's top y is also
            // subtracted from z.
            bool slot = GetSTLSlotPosition(mesh, extra_h, out center, out slanted_angle);
            AxisAlignedBox3d model_box = BoundsUtil.Bounds(model);
            AxisAlignedBox3d bar_box = BoundsUtil.Bounds(bar);
            const double PI = Math.PI;
            double pillar_h = model_box.Max.z - bar_box.Max.y;
            Vector3d pos;
            double sAngle = 0;
            double mAngle = 0;
            double fAngle = 0;

            if (arch == Arches.Upper)
            {
                // Example: center.z 6, off_z 1 and bar_box.Max.y 2 give pos.z 5.
                pos = new Vector3d(center.x  + off_x, cut_point_y, center.z + off_z - bar_box.Max.y) ;
                sAngle = -PI / 2;
                mAngle = PI;
                fAngle = 0;
            }
            else
            {
                pos = new Vector3d(center.x + off_x, cut_point_y, center.z + off_z - bar_box.Max.y);
                sAngle = PI / 2;
                mAngle = 0;
                fAngle = 0;
            }
            
            Quaterniond rotationX, rotationY, rotationZ;

            Matrix4f rotation_matrix_superiorinferior = MatrixTransform.rotate((float)sAngle, Vector3f.AxisX);
            Matrix4f rotation_matrix_frontback = MatrixTransform.rotate((float)mAngle, Vector3f.AxisY);
            Matrix4f rotation_matrix_flatsurface = MatrixTransform.rotate((float)fAngle, Vector3f.AxisZ);

            Matrix4f table_matrix = MatrixTransform.translate(Matrix4f.Identity, (Vector3f)pos);

            transform = rotation_matrix_superiorinferior * rotation_matrix_frontback * rotation_matrix_flatsurface * table_matrix;

            return slot;
        }

        public static bool moveCandidBarToAlignerPosition(DMesh3 model, DMesh3 bar, Arches arch, double off_x, double cut_point_y, double off_z, out Matrix4f transform)
        {
            double slanted_angle = 0;
            double extra_h = 0.25;
            Vector3d center;
            JawModel mesh = new JawModel(model);
            center = model.Center;
            // Uses the slot center from GetSTLSlotPosition, with the same angles as the LanreNor
            // placement for each arch.
            bool slot = GetSTLSlotPosition(mesh, extra_h, out center, out slanted_angle);
            AxisAlignedBox3d model_box = BoundsUtil.Bounds(model);
            AxisAlignedBox3d bar_box = BoundsUtil.Bounds(bar);
            const double PI = Math.PI;
            double pillar_h = model_box.Max.z - bar_box.Max.y;
            Vector3d pos;
            double sAngle = 0;
            double mAngle = 0;
            double fAngle = 0;

            if (arch == Arches.Upper)
            {
                // The same as the LanreNor placement, with a further 11 added along z.
                pos = new Vector3d(center.x + off_x, cut_point_y , center.z + off_z - bar_box.Max.y + 11);
                sAngle = -PI / 2;
                mAngle = PI;
                fAngle = 0;
            }
            else
            {
                pos = new Vector3d(center.x  + off_x, cut_point_y , center.z + off_z - bar_box.Max.y + 11) ;
                sAngle = PI / 2;
                mAngle = 0;
                fAngle = 0;
            }
            
            Quaterniond rotationX, rotationY, rotationZ;

            Matrix4f rotation_matrix_superiorinferior = MatrixTransform.rotate((float)sAngle, Vector3f.AxisX);
            Matrix4f rotation_matrix_frontback = MatrixTransform.rotate((float)mAngle, Vector3f.AxisY);
            Matrix4f rotation_matrix_flatsurface = MatrixTransform.rotate((float)fAngle, Vector3f.AxisZ);

            Matrix4f table_matrix = MatrixTransform.translate(Matrix4f.Identity, (Vector3f)pos);

            transform = rotation_matrix_superiorinferior * rotation_matrix_frontback * rotation_matrix_flatsurface * table_matrix;

            return slot;
        }

        /// <summary>
        /// Builds a WPF transform that puts the bar next to the jaw box. The same placement point
        /// is returned through center so callers can use it without reading the matrix.
        /// </summary>
        public static System.Windows.Media.Media3D.Transform3D ComputeMovementBarToTransform3D(int jaw,Rect3D jawBox, AxisAlignedBox3d barBox,double cutpointY,Vector3d translation,double distancebar,out System.Windows.Media.Media3D.Point3D center)
        {
            Vector3d pos = Vector3d.Zero;
            double delta = 0;
            // Center of the jaw box; only its X is used, as the base for pos.x.
            Point3D pt1 = new Point3D(jawBox.X + jawBox.SizeX / 2, jawBox.Y + jawBox.SizeY / 2, jawBox.Z + jawBox.SizeZ / 2);
            if (jaw == 0)
            {
                // delta is the top of the jaw box in z, minus the bar's top y as an absolute
                // value, plus a fixed 3.5. Example: Z −10, SizeZ 25 and bar Max.y 4 give 15 − 4 +
                // 3.5 = 14.5.
                delta = (jawBox.Z + jawBox.SizeZ) - Math.Abs(barBox.Max.y) + 3.5;
                // Both branches give pos.z = delta − distancebar + translation.z. Example: with
                // delta 14.5, a distancebar of 20 gives −5.5, and one of 10 gives +4.5, each
                // before translation.z is added.
                if ((distancebar - delta) > 0)
                    pos.z = pos.z - Math.Abs(distancebar - delta) + translation.z;
                else
                    pos.z = pos.z + Math.Abs(distancebar - delta) + translation.z;
                // As in the other placements, cut_point_y is used as an absolute y. The two jaw
                // branches compute the same position.
                pos.y = cutpointY;
                pos.x = (pt1.X) + translation.x;
            }
            else
            {
                delta = (jawBox.Z + jawBox.SizeZ) - Math.Abs(barBox.Max.y) + 3.5;
                if ((distancebar - delta) > 0)
                    pos.z = pos.z - Math.Abs(distancebar - delta) + translation.z;
                else
                    pos.z = pos.z + Math.Abs(distancebar - delta) + translation.z;
                pos.y = cutpointY;
                pos.x = (pt1.X) + translation.x;
            }

            double sAngle = 0;
            double mAngle = 0;
            double fAngle = 0;

            // jaw only chooses the angles. Jaw 0 turns −90° about X and 180° about Y; any other
            // value turns +90° about X and none about Y. Both add 180° about Z.
            if (jaw == 0)
            {
                sAngle = -Math.PI/2;
                mAngle = Math.PI;
                fAngle = Math.PI;
            }
            else
            {
                sAngle = Math.PI/2;
                mAngle = 0;
                fAngle = Math.PI;
            }

            Quaterniond rotationX, rotationY, rotationZ;

            Matrix4f rotation_matrix_superiorinferior = MatrixTransform.rotate((float)sAngle, Vector3f.AxisX);
            Matrix4f rotation_matrix_frontback = MatrixTransform.rotate((float)mAngle, Vector3f.AxisY);
            Matrix4f rotation_matrix_flatsurface = MatrixTransform.rotate((float)fAngle, Vector3f.AxisZ);

            Matrix4f table_matrix = MatrixTransform.translate(Matrix4f.Identity, (Vector3f)pos);

            Matrix4f transform = rotation_matrix_superiorinferior * rotation_matrix_frontback * rotation_matrix_flatsurface * table_matrix;

            // The 4x4 is copied row by row into WPF's Matrix3D. Its fourth-row arguments are
            // OffsetX, OffsetY, OffsetZ and M44, so transform[3,0..2] act as the translation in
            // WPF.
            Matrix3D trn3d = new Matrix3D(transform[0, 0], transform[0, 1], transform[0, 2], transform[0, 3],
                                          transform[1, 0], transform[1, 1], transform[1, 2], transform[1, 3],
                                          transform[2, 0], transform[2, 1], transform[2, 2], transform[2, 3],
                                          transform[3, 0], transform[3, 1], transform[3, 2], transform[3, 3]);
 
            System.Windows.Media.Media3D.MatrixTransform3D mtTransform = new System.Windows.Media.Media3D.MatrixTransform3D(trn3d);
            // Returns the computed position, not the jaw box center pt1.
            center = new Point3D(pos.x, pos.y, pos.z);
            return mtTransform;
        }

    }
}
