/*
 * Holds one saved setup: a tooth transform and an optional bracket transform, the user and save
 * time, aligner setups keyed by number, wire information, attachments and a pontic flag.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using GarroTor.Models;
using GarroLix.Configuration;

namespace DalreMex
{
    public class Setup
    {
        public Matrix3D ToothRevision { get; set; }
        public Matrix3D? BracketRevision { get; set; }

        public string UserName { get; set; }
        public DateTime SavedDate { get; set; }

        public Dictionary<int, AlignerSetup> Aligners { get; set; }

        public WireInfo WireInfo { get; set; }
        public List<AttachmentModel> Attachments { get; set; }
        public bool Pontic { get; set; }
    }
}
