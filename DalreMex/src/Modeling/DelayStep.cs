/*
 * Records a delay span for one tooth. Start and end are stored as offsets from a setup aligner, so
 * they stay tied to that setup when aligner numbering changes. AlignerStart and AlignerEnd convert
 * between absolute aligner numbers (Key / 100) and the stored offsets, and only the raw offset
 * fields go to JSON. Without a Tooth, the values pass through unchanged.
 */
using GarroLix.Modeling;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Windows.Media.Media3D;

namespace DalreMex.Modeling
{
    public class DelayStep : IComparable
    {
        /// <summary>
        /// Holds an offset from the chosen setup aligner, not an absolute aligner number.
        /// </summary>
        public int alignerStart { get; set; }
        public int alignerEnd { get; set; }

        [JsonIgnore]
        public int AlignerStart
        {
            get
            {
                return GetAlignerStart();
            }
            set
            {
                this.alignerStart = AsignStartValue(value);
            }
        }

        [JsonIgnore]
        public int AlignerEnd
        {
            get
            {
                return GetAlignerEnd();
            }
            set
            {
                this.alignerEnd = AsignEndValue(value);
            }
        }
        public float SpeedMDValue { get; set; }
        public float SpeedBLValue { get; set; }
        public bool isActive { get; set; }
        public bool fromSequencialization { get; set; }
        public bool inSequencialization { get; set; }
        public int SetupNumber { get; set; }

        [JsonIgnore]
        public ToothGalronexVisual3D Tooth { get; set; }

        public DelayStep(ToothGalronexVisual3D tooth)
        {
            Tooth = tooth;
            this.isActive = true;
            this.fromSequencialization = false;
            this.inSequencialization = false;
        }

        /// <summary>
        /// If the argument is not a DelayStep, it is compared directly with the int AlignerStart.
        /// </summary>
        public int CompareTo(object obj)
        {
            var other = obj as DelayStep;
            return this.AlignerStart.CompareTo(other != null ? (object)other.AlignerStart : obj);
        }

        /// <summary>
        /// Picks the setup on first use: SetupNumber becomes 1 plus the count of setup aligners
        /// with a nonzero Key up to this aligner. Example: with setups at keys 0 and 500 and
        /// alignerKey 7, SetupNumber becomes 2, the setup key is 500 and the stored offset is 7 - 5
        /// = 2; GetAlignerStart then returns 5 + 2 = 7. If no such setup exists, 0 is stored.
        /// </summary>
        private int AsignStartValue(int alignerKey)
        {
            if (this.Tooth == null)
            {
                return alignerKey;
            }
            var count = this.Tooth.Aligners.Where(p => p.Key != 0 && p.IsSetup && p.Key <= alignerKey * 100).Count() + 1;

            if (this.SetupNumber == 0)
            {
                this.SetupNumber = count;
            }

            var setup = this.Tooth.Aligners.Where(p => p.IsSetup).OrderBy(p => p.Key).Skip(this.SetupNumber - 1).FirstOrDefault();
            if (setup != null)
            {
                return alignerKey - (setup.Key / 100);
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Reuses the SetupNumber chosen by the start setter. While SetupNumber is still 0,
        /// Skip(-1) skips nothing and the first setup aligner is used.
        /// </summary>
        private int AsignEndValue(int alignerKey)
        {
            if (this.Tooth == null)
            {
                return alignerKey;
            }
            var setup = this.Tooth.Aligners.Where(p => p.IsSetup).OrderBy(p => p.Key).Skip(this.SetupNumber - 1).FirstOrDefault();
            if (setup != null)
            {
                return alignerKey - (setup.Key / 100);
            }
            else
            {
                return 0;
            }
        }

        private int GetAlignerStart()
        {
            if (this.Tooth == null)
            {
                return alignerStart;
            }

            var setup = this.Tooth.Aligners.Where(p => p.IsSetup).OrderBy(p => p.Key).Skip(this.SetupNumber - 1).FirstOrDefault();
            if (setup != null)
            {
                return (setup.Key / 100) + alignerStart;
            }
            else
            {
                return 0;
            }
        }

        private int GetAlignerEnd()
        {
            if (this.Tooth == null)
            {
                return alignerEnd;
            }
            var setup = this.Tooth.Aligners.Where(p => p.IsSetup).OrderBy(p => p.Key).Skip(this.SetupNumber - 1).FirstOrDefault();
            if (setup != null)
            {
                return (setup.Key / 100) + alignerEnd;
            }
            else
            {
                return 0;
            }
        }
    }
}
