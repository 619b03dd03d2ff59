/*
 * Keeps three integer-keyed mesh dictionaries: original scans, per-tooth meshes and jaw meshes.
 * LoadFromFiles lists the .stl files in one directory and writes each path to the console.
 */
#region Usings

using GalronexApiTools;
using GarroLix.Accessories;
using GarroLix.Exceptions;
using GarroLix.Extensions;
using GarroLix.Modeling;
using GarroLix.Models;
using GarroLix.Models.ApiTools;
using GarroLix.Models.DataLoader;
using GarroLix.Mould;
using GarroLix.Revision;
using GarroLix.Tools;
using g3;
using Github;
using Newtonsoft.Json;
using OBJ_Loader;
using SyviNor.Models.ApiTools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Media.Media3D;
#endregion

#pragma warning disable 0169
namespace GarroLix
{
	public partial class MainModel
	{
	}
	public class ScanModels
	{
		#region Constructors
		public ScanModels()
		{
			// These numbers are only starting capacities: 2 for the scans and jaws and 32 for the
			// teeth. Each dictionary still grows past them when more keys are added.
			this.OriginalScan = new Dictionary<int, DMesh3Splitteable>(2);
			this.TeethModel = new Dictionary<int, DMesh3>(32);
			this.JawsModel = new Dictionary<int, DMesh3>(2);
		}
		#endregion

		#region Public Properties
		public IDictionary<int, DMesh3Splitteable> OriginalScan { get; set; }
		public IDictionary<int, DMesh3> TeethModel { get; set; }
		public IDictionary<int, DMesh3> JawsModel { get; set; }
		#endregion

		#region Public Methods
		public void LoadFromFiles(string directoryName)
		{
			// The search covers only the top directory, not subfolders. It throws if directoryName
			// does not exist.
			string[] files = Directory.GetFiles(directoryName, "*.stl");
			foreach (string file in files)
			{
				Console.WriteLine("Processing {0}", file);
			}
		}
		#endregion
	}
}
