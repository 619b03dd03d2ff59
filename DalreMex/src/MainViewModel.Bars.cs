using System.Collections.Generic;
using g3;
using GarroTor;
using GarroLix.Tools;
using TorviLio;

namespace DalreMex
{
    public partial class MainViewModel
    {
        /// <summary>
        /// The NewPridedor fixture: its main bar and the side pieces GarroTors loads, each labelled with the two-digit aligner
        /// number and arch letter over the case's public order id. Arch 1 builds the lower bar only, 2 the upper only, others both.
        /// </summary>
        public void ComputeNewPridedorAlignersRequirementBase(int textType, int alignerIndex = 0, int arch = 0)
        {
            var number = alignerIndex < 10 ? "0" + alignerIndex : alignerIndex.ToString();
            var id = Utils.GetOrderPublicId(mainWindow.caseid).ToString();
            if (arch != 1)
            {
                AuxUpperBarRequirement = new List<DMesh3>();
                UpperBarRequirement = PridedorBar(AuxUpperBarRequirement, number + "U", id, textType);
            }
            if (arch != 2)
            {
                AuxLowerBarRequirement = new List<DMesh3>();
                LowerBarRequirement = PridedorBar(AuxLowerBarRequirement, number + "L", id, textType);
            }
        }

        private DMesh3 PridedorBar(List<DMesh3> aux, string line1, string line2, int textType)
        {
            var bar = GarroTors.ComputeNewPridedorAlignersBaseForAligners(aux);
            for (var i = 0; i < aux.Count; i++)
                aux[i] = GarroTors.addTextToSlotPridedor(aux[i], line1, line2, mainWindow._portalConfig.TextSize, mainWindow._portalConfig.SpacingText, textType);
            return GarroTors.addTextToSlotPridedor(bar, line1, line2, mainWindow._portalConfig.TextSize, mainWindow._portalConfig.SpacingText, textType);
        }

        /// <summary>The Clear_Forward fixture has no bar model of its own in the library: it gets the standard bar of the arch.</summary>
        public void ComputeClearForwardRequirementBase(Arches arch, bool centered)
        {
            ComputeStandardRequirementBase(0, centered, 0, StandardBarArch(arch));
        }

        /// <summary>The JalreNors portal exports as Galronex and has no bar model of its own: the standard bar of the arch.</summary>
        public void ComputeJalreNorsRequirementBase(int textType, bool centered, Arches arch)
        {
            ComputeStandardRequirementBase(textType, centered, 0, StandardBarArch(arch));
        }

        // ComputeStandardRequirementBase's arch code: 1 lower only, 2 upper only, 0 both.
        private static int StandardBarArch(Arches arch) => arch == Arches.Lower ? 1 : arch == Arches.Upper ? 2 : 0;
    }
}
