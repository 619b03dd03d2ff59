/*
 * Computes Bolton-style tooth-size ratios and discrepancies from a list of tooth sizes. Each sum
 * method scans the list and picks teeth by the arch letters in the name (UR/UL upper, LR/LL
 * lower). The anterior and 5_2_5 sums also filter on the integer after the first two characters.
 * The ratio methods divide those sums, and the discrepancy methods compare each ratio with a
 * target to give a size excess. Nothing is cached, so every call rescans the list.
 */
using System.Collections.Generic;

namespace EvsaTro.Bolton
{
    public class BoltonAnalysis
    {
        /// <summary>
        /// Stored by reference, not copied, so changes the caller makes to the list afterwards show
        /// up in every later result.
        /// </summary>
        private readonly List<ToothWidth> _teeth;

        public BoltonAnalysis(List<ToothWidth> teeth)
        {
            _teeth = teeth;
        }
        public double GetAnteriorMaxillary()
        {
            double res = 0;
            foreach (var tooth in _teeth)
            {
                if (tooth.Name.Contains("UR") || tooth.Name.Contains("UL"))
                {
                    // The text after the two-letter prefix is the tooth number, so "UR3" gives 3
                    // and counts while "UR4" does not; a remainder that is not an integer makes
                    // int.Parse throw FormatException.
                    if (int.Parse(tooth.Name.Substring(2)) < 4)
                    {
                        res += tooth.ToothSize;
                    }
                }
            }
            return res;
        }
        public double GetAnteriorMandibular()
        {
            double res = 0;
            foreach (var tooth in _teeth)
            {
                if (tooth.Name.Contains("LR") || tooth.Name.Contains("LL"))
                {
                    if (int.Parse(tooth.Name.Substring(2)) < 4)
                    {
                        res += tooth.ToothSize;
                    }
                }
            }
            return res;
        }
        public double GetMaxillaryFullArch()
        {
            double res = 0;
            foreach (var tooth in _teeth)
            {
                if (tooth.Name.Contains("UR") || tooth.Name.Contains("UL"))
                {
                    res += tooth.ToothSize;
                }
            }
            return res;
        }
        public double GetMandibullarFullArch()
        {
            double res = 0;
            foreach (var tooth in _teeth)
            {
                if (tooth.Name.Contains("LR") || tooth.Name.Contains("LL"))
                {
                    res += tooth.ToothSize;
                }
            }
            return res;
        }
        public double GetAnteriorToothRatio()
        {
            // Mandibular sum as a percentage of maxillary: 40 over 52 gives about 76.9. With no
            // upper anterior teeth the divisor is 0, and the double result is Infinity or NaN
            // rather than an exception.
            return GetAnteriorMandibular()/GetAnteriorMaxillary()*100 ;
        }
        public double GetOverallRatio()
        {
            return GetMandibullarFullArch() / GetMaxillaryFullArch() * 100;
        }

        /// <summary>
        /// For positive sums both branches give a non-negative amount, so the sign does not say
        /// which arch is in excess; check GetOverallRatio for that.
        /// </summary>
        public double GetTotalDiscrepancy()
        {
            double discrepancy= 0;
            // 91.3 is the overall target ratio. Below it, the discrepancy is the maxillary excess
            // over mandibular/0.913; otherwise it is computed the other way round.
            if (GetOverallRatio() < 91.3)
            {
                // Example: maxillary 100 and mandibular 90 give ratio 90, so 100 - 9000/91.3 ≈
                // 1.42.
                discrepancy = GetMaxillaryFullArch() - ((GetMandibullarFullArch() * 100) / 91.3);
            }
            else
            {
                // Example: maxillary 100 and mandibular 93 give ratio 93, so 93 - 100*0.913 = 1.7.
                discrepancy = GetMandibullarFullArch()- ((GetMaxillaryFullArch() * 91.3) / 100);
            }
            return discrepancy;
        }
        public double GetAnteriorDiscrepancy()
        {
            double discrepancy = 0;
            // 77.2 is the anterior target ratio. For example, with maxillary 52 and mandibular 40
            // the ratio is 76.9 < 77.2, giving 52 - 40/0.772 ≈ 0.19.
            if(GetAnteriorToothRatio()<77.2)
            {
                  discrepancy = GetAnteriorMaxillary()-((GetAnteriorMandibular() * 100) / 77.2);
            }
            else { discrepancy = GetAnteriorMandibular() - ((GetAnteriorMaxillary() * 77.2) / 100); }
            return discrepancy;
        }
        /// <summary>
        /// Same selection as the anterior sum but up to number 6, so UR1 to UR6 count and UR7 does
        /// not.
        /// </summary>
        public double GetMaxillar5_2_5()
        {
            double res = 0;
            foreach (var tooth in _teeth)
            {
                if (tooth.Name.Contains("UR") || tooth.Name.Contains("UL"))
                {
                    if (int.Parse(tooth.Name.Substring(2)) <= 6)
                    {
                        res += tooth.ToothSize;
                    }
                }
            }
            return res;
        }
        public double GetMandible5_2_5()
        {
            double res = 0;
            foreach (var tooth in _teeth)
            {
                if (tooth.Name.Contains("LR") || tooth.Name.Contains("LL"))
                {
                    if (int.Parse(tooth.Name.Substring(2)) <= 6)
                    {
                        res += tooth.ToothSize;
                    }
                }
            }
            return res;
        }

    }
}
