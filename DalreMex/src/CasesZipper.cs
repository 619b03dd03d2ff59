/*
 * Archives case folders kept under the AViewer temp directory: ZipCasesBK zips every folder except
 * the current case into a sibling <id>.zip, deletes the folder and removes zips created before a
 * fifteen-day cutoff. IsCaseZipped and UnZipCase use the same <id>.zip path, and UnZipCase
 * restores the folder and then deletes the zip, so a case moves between folder and zip form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ionic.Zip;

namespace DalreMex
{
    class CasesZipper
    {
        public void ZipCasesBK(int caseId)
        {
            var path = Path.GetTempPath() + @"AViewer";
            List<string> dirs = new List<string>(Directory.EnumerateDirectories(path));
            string deleteIm = caseId.ToString(); // we need to keep current case
            string deleteFolder = path + @"\" + deleteIm;
            // EnumerateDirectories yields full paths built from path, so for case 42 the entry
            // "...\AViewer\42" matches this string exactly and that folder is left out.
            if (dirs.Contains(deleteFolder))
                dirs.Remove(deleteFolder);
            double doneDirs = 0;
            foreach (var dir in dirs.ToList())
            {
                try
                {
                    doneDirs++;
                    // For "...\AViewer\7" this gives folder "...\AViewer\" and name "7", so the
                    // archive becomes "...\AViewer\7.zip".
                    var pathFolder = dir.Substring(0, dir.LastIndexOf("\\") + 1);
                    var zipName = dir.Substring(dir.LastIndexOf("\\") + 1);
                    zipName = zipName + ".zip";
                    // An existing zip is kept as it is, but the folder is still deleted below.
                    if (!File.Exists(pathFolder + zipName))
                    {
                        using (ZipFile zip = new ZipFile())
                        {
                            String[] files2 = System.IO.Directory.GetFiles(dir);
                            zip.AddFiles(files2, "");

                            zip.Comment = "This zip was created at " + System.DateTime.Now.ToString("G");
                            zip.Save(pathFolder + zipName);
                        }
                    } // zip created

                    // Reached only if saving succeeded; any exception skips this folder and leaves
                    // it in place.
                    System.IO.Directory.Delete(dir, true);
                }
                catch (Exception)
                {

                }
            }
            // The cutoff is midnight fifteen days back, and the current case's zip is not exempt.
            DateTime deleteDay = DateTime.Today.AddDays(-15);
            var zipFiles = Directory.GetFiles(path).Where(p => Path.GetExtension(p).Equals(".zip")).Where(p => File.GetCreationTime(p) < deleteDay).ToList();
            foreach (var delFile in zipFiles.ToList())
            {
                File.Delete(delFile);
            }
        }

        public bool IsCaseZipped(int caseId)
        {
            var path = Path.GetTempPath() + @"AViewer";
            string cs_zip = caseId.ToString() + ".zip";
            string caseFile = path + "\\" + cs_zip;
            bool fileExists = System.IO.File.Exists(caseFile);
            return fileExists;
        }

        public void UnZipCase(int caseId)
        {
            var path = Path.GetTempPath() + @"AViewer";
            string cs_zip = caseId.ToString() + ".zip";
            string caseFile = path + "\\" + cs_zip;
            string caseFolder = path + "\\" + caseId.ToString();
            bool caseFolderExists = Directory.Exists(caseFolder);
            if (!caseFolderExists)
            {
                bool fileExists = System.IO.File.Exists(caseFile);
                if (fileExists)
                {
                    using (ZipFile zip = ZipFile.Read(caseFile))
                    {
                        foreach (ZipEntry e in zip)
                        {
                            e.Extract(caseFolder);
                        }
                    }
                    // Deleting the zip after extraction makes IsCaseZipped return false for this
                    // case.
                    File.Delete(caseFile);
                }
            }

        }
    }
}
