using Microsoft.Win32;
using System;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DigitalRune.Geometry;
using System.Windows.Media.Media3D;
using System.Windows.Shell;
using System.Windows.Interop;
using Microsoft.Win32.SafeHandles;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using DalreMex;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using geometry3Sharp.math;
using Ionic.Zip;
using System.Windows.Forms;
namespace DalreMex
{
    public partial class MainWindow : System.Windows.Window
    {



        /// <summary>
        /// Places the bar under the jaw. Any jaw value other than 0 takes the upper-jaw branch.
        /// Only the x of center is used, and only when centered is false.
        /// </summary>
        public Transform3D ComputeSupportTransform3D(int jaw, g3.AxisAlignedBox3d jawBox, g3.AxisAlignedBox3d barBox, double cutpointY, double distancebar, bool centered, g3.Vector3d center)
        {
            //Initialize the vector of translation operation
            g3.Vector3d translation = g3.Vector3d.Zero;
            //Initialize the Z translation value, a value which is adjusted later
            double translationvalue = 0;
            //initialize the angles of rotation
            double anglex, angley, anglez;
            //the case of lower jaw
            if (jaw == 0)
            {
                //compute the Z translation
                translationvalue = jawBox.Min.z + jawBox.Depth - Math.Abs(barBox.Max.y) + 3.5;
                //adjust the Z translation
                if ((distancebar - translationvalue) > 0)
                {
                    // Both branches give translation.z = translationvalue - distancebar. Example:
                    // Min.z 2, Depth 20, bar Max.y -4 gives 2 + 20 - 4 + 3.5 = 21.5, so
                    // distancebar 25 gives z = -3.5.
                    translation.z -= Math.Abs(distancebar - translationvalue);
                }
                else
                {
                    // Reached when distancebar <= translationvalue. For translationvalue 21.5 and
                    // distancebar 20, z becomes +1.5.
                    translation.z += Math.Abs(distancebar - translationvalue);
                }
                //adjust the translation in y using the cutpoint
                translation.y = cutpointY;
                //center in x
                if (centered == true)
                {
                    // x follows the jaw box centre, so the bar stays centred whatever the jaw's
                    // position.
                    translation.x = jawBox.Center.x;
                }
                else
                {
                    // Only the x of the given point is used. Its y and z are ignored, since y
                    // comes from cutpointY and z from the distance.
                    translation.x = center.x;
                }

                //amount of rotation (-pi/2) on x axis
                anglex = -Math.PI / 2;
                //(pi) on y axis
                angley = Math.PI;
                //(pi) on z axis
                anglez = Math.PI;
            }
            //the case of the upper jaw
            else
            {
                //do the same computation for the upper jaw including respectively, a
                //rotation of pi/2 on x, 
                //0 on y
                //pi on z
                translationvalue = jawBox.Min.z + jawBox.Depth - Math.Abs(barBox.Max.y) + 3.5;
                // Same z rule as the lower jaw, so z = translationvalue - distancebar here too.
                if ((distancebar - translationvalue) > 0)
                {
                    translation.z -= Math.Abs(distancebar - translationvalue);
                }
                else
                {
                    translation.z += Math.Abs(distancebar - translationvalue);
                }
                // The cut point is used as an absolute y, not an offset from the jaw box.
                translation.y = cutpointY;
                if (centered == true)
                {
                    translation.x = jawBox.Center.x;
                }
                else
                {
                    translation.x = center.x;
                }

                // The x rotation has the opposite sign to the lower jaw, and there is no y turn,
                // so the bar faces the other way.
                anglex = Math.PI / 2;
                angley = 0;
                anglez = Math.PI;
            }

            // Initialize directly the rotations matrices from the angles of rotations values 
            var rotationx = geometry3Sharp.math.MatrixTransform.rotate((float)anglex, g3.Vector3f.AxisX);
            // Angles are cast to float, so pi is only approximated and zero entries may come out
            // as tiny values.
            var rotationy = geometry3Sharp.math.MatrixTransform.rotate((float)angley, g3.Vector3f.AxisY);
            // The order of this product matters. Changing it moves the bar, because the rotations
            // are not applied around the bar's own centre.
            var rotationz = geometry3Sharp.math.MatrixTransform.rotate((float)anglez, g3.Vector3f.AxisZ);
            // Apply a translation operation based on the translation computed vector 
            var translationmatrix = geometry3Sharp.math.MatrixTransform.translate(g3.Matrix4f.Identity, (g3.Vector3f)translation);
            // compute the final matrix of transformation by multiplying the rotations and translation matrices
            var matrix = rotationx * rotationy * rotationz * translationmatrix;
            // return the transform 3D from the computed matrix
            return new System.Windows.Media.Media3D.MatrixTransform3D(new Matrix3D(matrix[0, 0], matrix[0, 1], matrix[0, 2], matrix[0, 3],
                                                                                    matrix[1, 0], matrix[1, 1], matrix[1, 2], matrix[1, 3],
                                                                                    matrix[2, 0], matrix[2, 1], matrix[2, 2], matrix[2, 3],
                                                                                    matrix[3, 0], matrix[3, 1], matrix[3, 2], matrix[3, 3]));
        }
    }
}
