/*
 * Holds a sequencing configuration: limits such as the initial aligner, maximum aligner count and
 * distances, a tooth ordering, and a list of per-tooth movement orderings keyed by tooth ID.
 * addMovData, removeMovData and ContainTooth manage that list by linear search on ToothID.
 */
using GarroLix.Modeling;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using GarroLix.Tools;

namespace DalreMex.Modeling
{
    public class SequencingMovementData
    {
        public String ToothID { get; set; }
        public bool isActive { get; set; }
        public GarroLix.Tools.GalronexOrderedStringDictionary Movements { get; set; }
        /// <summary>
        /// Both constructors set maxIntegerNumber to 6 on the movements dictionary; the protocol's
        /// tooth ordering uses 8.
        /// </summary>
        public SequencingMovementData()
        {
            Movements = new GarroLix.Tools.GalronexOrderedStringDictionary();
            Movements.maxIntegerNumber = 6;
        }

        public SequencingMovementData(String tId)
        {
            Movements = new GarroLix.Tools.GalronexOrderedStringDictionary();
            Movements.maxIntegerNumber = 6;
            ToothID = tId;
        }
    }

    public class SequencingProtocol
    {
        public int InitialAligner { get; set; }
        public double CrossOverPercentage { get; set; }
        public int MaxNumberOfAligners { get; set; }
        public double MaxDistance { get; set; }
        public double CombineMaxDistance { get; set; }
        public double speedMovement { get; internal set; }

        public GalronexOrderedStringDictionary OrderTeeth { get; set; }
        public System.Collections.Generic.List<SequencingMovementData> OrderMovements { get; set; }
        public Directions MovementDirection { get; set; }
        public Directions CombineMovementDirection { get; set; }
        public bool TeethApplied { get; set; }
        public bool MovApplied { get; set; }


        public SequencingProtocol()
        {
            OrderTeeth = new GalronexOrderedStringDictionary();
            OrderMovements = new System.Collections.Generic.List<SequencingMovementData>();
            OrderTeeth.maxIntegerNumber = 8;
            this.InitialAligner = 0;
            this.MaxNumberOfAligners = 0;
            this.speedMovement = 0;
            this.MaxDistance = 0.0;
            this.CombineMaxDistance = 0.0;
            // The direction fields start at the enum's zero value.
            this.MovementDirection = 0;
            this.CombineMovementDirection = 0;
            this.TeethApplied = false;
        }

        /// <summary>
        /// Appends without checking for an existing entry, so a tooth ID can appear twice;
        /// ContainTooth and removeMovData then see only the first one.
        /// </summary>
        public void addMovData(String tId)
        {
            SequencingMovementData Mov_Data = new SequencingMovementData(tId);
            this.OrderMovements.Add(Mov_Data);
        }

        /// <summary>
        /// Does nothing when the tooth is absent, since ContainTooth then returns -1.
        /// </summary>
        public void removeMovData(String tId)
        {
            int i = this.ContainTooth(tId);
            if (i >= 0 && i < this.OrderMovements.Count)
            {
                this.OrderMovements.Remove(this.OrderMovements[i]);
            }
        }

        /// <summary>
        /// Returns the index of the first entry whose ToothID equals tId, or -1 when none matches;
        /// an empty list gives -1.
        /// </summary>
        public int ContainTooth(String tId)
        {
            int i = 0;
            while (i < this.OrderMovements.Count && this.OrderMovements[i].ToothID != tId) i++;
            if (i == this.OrderMovements.Count)
                return -1;
            return i;
        }
    }
}
