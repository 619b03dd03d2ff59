/*
 * Sums tooth widths from a list of ToothWidth entries and derives lower-to-upper percentage ratios
 * and discrepancies against the fixed thresholds 91.3 and 77.2. Each entry's arch comes from the
 * letter pair in its name (UR/UL for upper, LR/LL for lower), and its position is the number
 * parsed from the characters after the first two. Nothing is cached: every ratio or discrepancy
 * call recomputes the underlying sums from the stored list.
 */
using System.Collections.Generic;

namespace DalreMex
{
    internal class BoltonAnalysis
    {
        private readonly List<ToothWidth> _teeth;

        /// <summary>
        /// The list is kept by reference, so later changes to it show up in every result.
        /// </summary>
        public BoltonAnalysis(List<ToothWidth> teeth)
        {
            _teeth = teeth;
        }

        public double GetAnteriorMaxillary()
        {
            double total = 0;
            foreach (var t in _teeth)
            {
                // Contains matches the letter pair anywhere in the name, but Substring(2) assumes
                // it is the leading prefix. For example "UR3" gives k = 3, while a non-numeric
                // remainder makes int.Parse throw a FormatException.
                if (t.Name.Contains("UR") || t.Name.Contains("UL"))
                {
                    var k = int.Parse(t.Name.Substring(2));
                    // Only positions 1 to 3 on each side count, so at most UR1–UR3 plus UL1–UL3
                    // are summed.
                    if (k < 4)
                    {
                        total += t.ToothSize;
                    }
                }
            }
            return total;
        }

        public double GetAnteriorMandibular()
        {
            double total = 0;
            foreach (var t in _teeth)
            {
                if (t.Name.Contains("LR") || t.Name.Contains("LL"))
                {
                    var k = int.Parse(t.Name.Substring(2));
                    if (k < 4)
                    {
                        total += t.ToothSize;
                    }

                }
            }
            return total;
        }

        public double GetMaxillaryFullArch()
        {
            double total = 0;
            foreach (var t in _teeth)
            {
                // The full-arch sum takes every tooth with an upper prefix, with no position
                // filter and no parsing, so it cannot throw on a malformed number.
                if (t.Name.Contains("UR") || t.Name.Contains("UL"))
                {
                    total += t.ToothSize;
                }
            }
            return total;
        }

        public double GetMandibullarFullArch()
        {
            double total = 0;
            foreach (var t in _teeth)
            {
                if (t.Name.Contains("LR") || t.Name.Contains("LL"))
                {
                    total += t.ToothSize;
                }
            }
            return total;
        }

        public double GetAnteriorToothRatio()
        {
            // With no upper anterior teeth the divisor is 0, which gives Infinity, or NaN when the
            // lower sum is also 0.
            return (GetAnteriorMandibular() / GetAnteriorMaxillary()) * 100;
        }

        public double GetOverallRatio()
        {
            return (GetMandibullarFullArch() / GetMaxillaryFullArch()) * 100;
        }

        public double GetTotalDiscrepancy()
        {
            double totalDiscrepancy;
            // A NaN ratio fails this comparison and falls to the else branch.
            if (GetOverallRatio() < 91.3)
            {
                // Upper 100 and lower 90 give a ratio of 90, so the result is 100 - 90 * 100 /
                // 91.3 = 1.42.
                totalDiscrepancy = GetMaxillaryFullArch() - (GetMandibullarFullArch() * 100) / 91.3;
            }
            else
            {
                // Upper 100 and lower 95 give a ratio of 95, so the result is 95 - 100 * 91.3 /
                // 100 = 3.7, the lower excess.
                totalDiscrepancy = GetMandibullarFullArch() - (GetMaxillaryFullArch() * 91.3) / 100;
            }
            return totalDiscrepancy;
        }

        public double GetAnteriorDiscrepancy()
        {
            double anteriorDiscrepancy;
            // Upper 50 and lower 40 give a ratio of 80, which is at least 77.2, so the result is
            // 40 - 50 * 77.2 / 100 = 1.4.
            if (GetAnteriorToothRatio() < 77.2)
            {
                anteriorDiscrepancy = GetAnteriorMaxillary() - (GetAnteriorMandibular() * 100) / 77.2;
            }
            else
            {
                anteriorDiscrepancy = GetAnteriorMandibular() - (GetAnteriorMaxillary() * 77.2) / 100;
            }
            return anteriorDiscrepancy;
        }

        public double GetMaxillar5_2_5()
        {
            double total = 0;
            foreach (var t in _teeth)
            {
                if (t.Name.Contains("UR") || t.Name.Contains("UL"))
                {
                    var k = int.Parse(t.Name.Substring(2));
                    // Positions up to and including 6 on each side count, so up to twelve upper
                    // teeth are summed.
                    if (k <= 6)
                    {
                        total += t.ToothSize;
                    }

                }
            }
            return total;
        }

        public double GetMandible5_2_5()
        {
            double total = 0;
            foreach (var t in _teeth)
            {
                if (t.Name.Contains("LR") || t.Name.Contains("LL"))
                {
                    var k = int.Parse(t.Name.Substring(2));
                    if (k <= 6)
                    {
                        total += t.ToothSize;
                    }

                }
            }
            return total;
        }
    }
}
