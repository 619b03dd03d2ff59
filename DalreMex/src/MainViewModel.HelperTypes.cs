/*
 * Plain data holders pair a tooth visual with the tooth visuals it intersects, hold per-arch
 * int-keyed maps of flags or section settings, pair a tooth visual with a 3D point, and describe a
 * patient image. The view model part uploads a morph file: it serializes the file to JSON, writes
 * it to a temporary .mor file, zips that file, and posts the zip as multipart form data to the
 * portal's upload endpoint for the current CaseID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using DalreMex.Modeling;
using Ionic.Zip;
using Microsoft.Runtime.CompilerServices;
using GarroLix;
using HelixToolkit.Wpf;
using System.Windows.Media.Media3D;
using System.Globalization;
using DalreMex.Aligners;
using TorviLio;
using GarroLix.Tools;
using System.Collections;
using DigitalRune.Geometry;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace DalreMex
{
    public class ParallelOcclussionData
    {
        public ToothGalronexVisual3D Tooth { get; set; }
        public IEnumerable<ToothGalronexVisual3D> Intersections { get; set; }
    }

    public class AlignerKeys
    {
        public IDictionary<int, bool> UpperArch { get; set; }

        public IDictionary<int, bool> LowerArch { get; set; }
    }

    /// <summary>
    /// Same per-arch layout as AlignerKeys, but each int key maps to an AlignerSection of settings
    /// instead of a flag.
    /// </summary>
    public class AlignerSectionKeys
    {
        public IDictionary<int, AlignerSection> UpperArch { get; set; }

        public IDictionary<int, AlignerSection> LowerArch { get; set; }
    }

    public class AlignerSection
    {
        public bool IsSetup { get; set; }

        public double Speed { get; set; }

        public bool Empty_Delay { get; set; }
    }

    public class EdgePoint
    {
        public ToothGalronexVisual3D ToothGalronexVisual3D { get; set; }

        public Point3D Point3D { get; set; }
    }

    public class PatientImage
    {
        public int id { get; set; }
        public int patientId { get; set; }
        public String description { get; set; }
        public String url { get; set; }
    }

    public partial class MainViewModel : Observable
    {
        /// <summary>
        /// The returned task finishes only after the portal answers with a success status.
        /// </summary>
        private async Task UploadMor(MorphFile morphfile, string fileName)
        {
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(morphfile);

            // generate temporary file
            var path = System.IO.Path.GetTempFileName() + ".mor";
            var sw = new StreamWriter(path);
            sw.Write(json);
            sw.Close();

            // zip the morfile
            var zippath = System.IO.Path.GetTempPath() + System.IO.Path.GetFileNameWithoutExtension(path) + ".zip";
            if (File.Exists(zippath))
                File.Delete(zippath);
            Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile(zippath);
            // An empty directory name puts the .mor file at the root of the archive.
            zip.AddFile(path, "");
            zip.CompressionLevel = Ionic.Zlib.CompressionLevel.Level9;
            zip.Save();

            // post to galronex portal
            var httpClient = new GarroLix.Tools.PortalCoreHttpClient();

            // The multipart boundary is built from the current time in invariant culture.
            using (MultipartFormDataContent form = new MultipartFormDataContent("Upload----" + DateTime.Now.ToString(CultureInfo.InvariantCulture)))
            {
                HttpContent content = new StreamContent(new FileStream(zippath, FileMode.Open));
                // The part is named "file" and carries fileName rather than the temporary zip
                // name.
                form.Add(content, "file", fileName);

                // Any exception from the post, and a non-success reply, is passed on to the
                // caller; the temporary files stay on disk.
                var stringContent = await httpClient.PostAsync("/api/public/UploadFile?caseId=" + CaseID, form);
                stringContent.EnsureSuccessStatusCode();
            }
        }
    }
}
