/*
 * Collects the meshes of one mouth: upper and lower jaws, upper and lower impression scans, and a
 * tooth list per arch. The directory constructor reads every STL file in a folder and routes each
 * into a slot by substrings of its path, using the number after a tooth file's first underscore to
 * choose the arch. GetAligner then merges one arch's jaw and teeth into a single new mesh.
 */
using g3;
using System.Collections.Generic;
using System;
using System.IO;

using GarroLix.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using gs;

namespace GarroLix.Common
{
    public class MouthCavity
    {

        /// <summary>
        /// Jaw and scan slots stay null until a matching file is read or a setter assigns them.
        /// </summary>
        private DMesh3Splitteable lowerJaw;
        private DMesh3Splitteable upperJaw;
        private List<DMesh3> lowerTeeth;
        private List<DMesh3> upperTeeth;
        private DMesh3Splitteable lowerScan;
        private DMesh3Splitteable upperScan;
        //--------------------
        // getters
        //--------------------
        public DMesh3Splitteable LowerJaw { get => lowerJaw; set => lowerJaw = value; }
        public DMesh3Splitteable UpperJaw { get => upperJaw; set => upperJaw = value; }
        public List<DMesh3> LowerTeeth { get => lowerTeeth; set => lowerTeeth = value; }
        public List<DMesh3> UpperTeeth { get => upperTeeth; set => upperTeeth = value; }
        public DMesh3Splitteable LowerScan { get => lowerScan; set => lowerScan = value; }
        public DMesh3Splitteable UpperScan { get => upperScan; set => upperScan = value; }

        public MouthCavity()
        {
            lowerTeeth = new List<DMesh3>();
            upperTeeth = new List<DMesh3>();
        }

        /// <summary>
        /// Chains to the parameterless constructor so the tooth lists exist before loading adds to
        /// them.
        /// </summary>
        public MouthCavity(string directoryName) : this()
        {
             LoadFromFiles(directoryName); 
        }

        //----------------------------
        // Load Scan
        //----------------------------
        void LoadFromFiles(string directoryName)
        {
            
            // Only the folder's top level is searched; when two files map to the same jaw or scan
            // slot, the one read later wins.
            string[] allPath = Directory.GetFiles(directoryName, "*.stl");

            foreach (string filepath in allPath)
            {

                Console.WriteLine("Processing " + filepath);

                // The tests are case-sensitive and see the whole path, directory included;
                // Impression is checked before Jaw and Tooth, a path matching none is skipped, and
                // anything lacking Lower goes upper.
                if (filepath.Contains("Impression"))
                {
                    //-------------------------------
                    // Load scan
                    //-------------------------------
                    if (filepath.Contains("Lower"))
                         lowerScan = new DMesh3Splitteable(StandardMeshReader.ReadMesh(filepath)); 
                    else
                        upperScan = new DMesh3Splitteable(StandardMeshReader.ReadMesh(filepath));
                    
                }
                else if (filepath.Contains("Jaw"))
                {
                    //-------------------------------
                    // load Jaw
                    //-------------------------------
                    if (filepath.Contains("Lower"))
                        lowerJaw = new DMesh3Splitteable(StandardMeshReader.ReadMesh(filepath));
                    else
                        upperJaw = new DMesh3Splitteable(StandardMeshReader.ReadMesh(filepath));

                }
                else if (filepath.Contains("Tooth"))
                {
                    //-------------------------------
                    // load teeth
                    //-------------------------------
                    string filename = Path.GetFileNameWithoutExtension(filepath);
                    // For Tooth_17, splitname[1] is 17; a name without an underscore throws
                    // IndexOutOfRangeException, and non-numeric text makes Int32.Parse throw
                    // FormatException.
                    string[] splitname = filename.Split('_');
                    int num = Int32.Parse(splitname[1]);

                    DMesh3Splitteable mesh = new DMesh3Splitteable(StandardMeshReader.ReadMesh(filepath));
 
                    // Numbers up to 16, zero and negatives included, go to upperTeeth; 17 and
                    // above go to lowerTeeth.
                    if (num <= 16)
                        upperTeeth.Add(mesh);
                    else
                        lowerTeeth.Add(mesh);
                }
            }
        }

        /// <summary>
        /// Any Arches value other than Lower selects the upper arch; the jaw is appended first,
        /// then the teeth in list order.
        /// </summary>
        public DMesh3Splitteable GetAligner(Arches arch)
        {

            
            DMesh3Splitteable aligner = new DMesh3Splitteable();

            MeshEditor meshEditor = new MeshEditor(aligner);

            if (arch == Arches.Lower)
            {
                meshEditor.AppendMesh(lowerJaw);
                foreach (DMesh3 tooth in lowerTeeth)
                    meshEditor.AppendMesh(tooth);
            }
            else {

                meshEditor.AppendMesh(upperJaw);
                foreach (DMesh3 tooth in upperTeeth)
                    meshEditor.AppendMesh(tooth);
            }
            return aligner;
        }

        public void ComputeSafetyBoxs()
        {

        }

        public void CutMandible(
            double upperPercentage = 0.61,
            double lowerPercentage = 0.92)
        {
            
        }
    }

    public class ScanData : DMesh3Splitteable{
        public ScanData(string filepath)
        {

        }
    }
}
