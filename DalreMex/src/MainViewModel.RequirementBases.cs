/*
 * Builds the labelled base meshes for aligner arches and stores them in the shared
 * UpperBarRequirement and LowerBarRequirement properties. Some builders also use the
 * AuxUpperBarRequirement and AuxLowerBarRequirement lists. Each builder follows the same path. It
 * shortens the case id, composes arch-specific label text from the aligner index, the patient name
 * and any configured naming patterns, and passes that text to a GarroTors geometry routine, whose
 * result replaces the stored mesh. In the builders that take an int arch, 1 rebuilds only the
 * lower arch, 2 rebuilds only the upper arch, and any other value rebuilds both. A separate loader
 * reads a fixed exclusion-area mesh from the application folder into ExclusionArea.
 */
using System;
using System.Collections.Generic;
using GarroTor;
using GarroTor.DigitalRune;
using GarroLix;
using GarroLix.Tools;
using TorviLio;
using DigitalRune.Geometry;
using g3;
using HelixToolkit.Wpf;
using ObbeMex;
using ObbeMex.Extensions;
using ObbeMexDomain.ModelState;
using System.Globalization;
using System.IO;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Windows;
using ImplicitHoleFiller;

namespace DalreMex
{
    public partial class MainViewModel : Observable
    {
        // Methods
        public void ComputeNewAliwellAlignersRequirementBase(int textType, int alignerIndex = 0, int arch = 0)
        {
            // These starting values are overwritten in every branch of the switch below before
            // they are used.
            string lowerText = "123456";
            string upperText = "123456";
            // A case id whose text starts with "20" loses those two characters. For example,
            // 2045678 becomes "45678", while 1045678 stays whole.
            string id = mainWindow.caseid.ToString();
            if (mainWindow.caseid.ToString().StartsWith("20"))
                id = id.Remove(0, 2);
            // The aligner number the naming patterns get, padded to two digits as the default texts.
            string alignerNumber = (alignerIndex < 10) ? "0" + alignerIndex.ToString() : alignerIndex.ToString();

            // Arch 1 rebuilds only the lower base, arch 2 only the upper base, and every other
            // value (including the default 0) rebuilds both.
            switch (arch)
            {
                // Both auxiliary lists are replaced with new empty lists before the base routine
                // is called with them. The loops below then engrave whatever meshes those lists
                // hold after that call.
                default:                   
                    AuxLowerBarRequirement = new List<DMesh3>();
                    AuxUpperBarRequirement = new List<DMesh3>();

                    // Default upper label: the two-digit aligner number plus "U", so index 7 gives
                    // "07U" and index 12 gives "12U". The second line defaults to the shortened
                    // case id.
                    upperText = ((alignerIndex < 10) ? "0" + alignerIndex.ToString() : alignerIndex.ToString()) + "U";
                    lowerText = id ?? "";
                    // The configured patterns replace the default texts only when both the
                    // line-one and line-two patterns are non-blank. If just one is set, both
                    // defaults stay.
                    if (!string.IsNullOrWhiteSpace(mainWindow._modelExport.FixtureLineOnePattern) && !string.IsNullOrWhiteSpace(mainWindow._modelExport.FixtureLineTwoPattern))
                    {
                        // The fixed arguments "Aligner" and "stl" and the aligner number are passed
                        // to the pattern parser, and only its FileName is kept as the engraved text.
                        upperText = GarroTors.ParseAlignerNamePattern(Utils.GetOrderPublicId(mainWindow.caseid), mainWindow._portalConfig.OrderReferenceNumber, mainWindow._modelExport.FixtureLineOnePattern, "Aligner", alignerNumber, Arches.Upper, "stl", mainWindow._portalConfig.DoctorName, mainWindow.PatientName).FileName;
                        lowerText = GarroTors.ParseAlignerNamePattern(Utils.GetOrderPublicId(mainWindow.caseid), mainWindow._portalConfig.OrderReferenceNumber, mainWindow._modelExport.FixtureLineTwoPattern, "Aligner", alignerNumber, Arches.Upper, "stl", mainWindow._portalConfig.DoctorName, mainWindow.PatientName).FileName;
                    }
                    // The upper base is built first. The new main mesh and each auxiliary mesh
                    // then receive the same two text lines, sized and spaced from the portal
                    // configuration.
                    UpperBarRequirement = GarroTors.ComputeNewAliwellAlignersBaseForAligners(AuxUpperBarRequirement);
                    for (int p = 0; p < AuxUpperBarRequirement.Count; p++)
                    {
                        // Each auxiliary mesh is replaced in place by the version returned with
                        // the text added, so the list keeps its count and order.
                        AuxUpperBarRequirement[p] = GarroTors.addTextToSlotAliwell(AuxUpperBarRequirement[p], upperText, lowerText, mainWindow._portalConfig.TextSize, mainWindow._portalConfig.SpacingText, textType);
                    }
                    UpperBarRequirement = GarroTors.addTextToSlotAliwell(UpperBarRequirement, upperText, lowerText, mainWindow._portalConfig.TextSize, mainWindow._portalConfig.SpacingText, textType);

                    // Both text variables are rebuilt for the lower arch before any lower mesh
                    // uses them, so the upper strings never reach the lower base. Index 7 gives
                    // "07L" here.
                    upperText = ((alignerIndex < 10) ? "0" + alignerIndex.ToString() : alignerIndex.ToString()) + "L";
                    lowerText = id ?? "";
                    if(!string.IsNullOrWhiteSpace(mainWindow._modelExport.FixtureLineOnePattern) && !string.IsNullOrWhiteSpace(mainWindow._modelExport.FixtureLineTwoPattern))
                    {
                        // The same patterns are parsed again, this time with Arches.Lower, so any
                        // arch-dependent part of the pattern resolves for the lower arch.
                        upperText = GarroTors.ParseAlignerNamePattern(Utils.GetOrderPublicId(mainWindow.caseid), mainWindow._portalConfig.OrderReferenceNumber, mainWindow._modelExport.FixtureLineOnePattern, "Aligner", alignerNumber, Arches.Lower, "stl", mainWindow._portalConfig.DoctorName, mainWindow.PatientName).FileName;
                        lowerText = GarroTors.ParseAlignerNamePattern(Utils.GetOrderPublicId(mainWindow.caseid), mainWindow._portalConfig.OrderReferenceNumber, mainWindow._modelExport.FixtureLineTwoPattern, "Aligner", alignerNumber, Arches.Lower, "stl", mainWindow._portalConfig.DoctorName, mainWindow.PatientName).FileName;
                    }
                    // The lower base follows the same order as the upper one: compute the main
                    // mesh from the fresh auxiliary list, engrave each auxiliary entry, then
                    // engrave the main mesh.
                    LowerBarRequirement = GarroTors.ComputeNewAliwellAlignersBaseForAligners(AuxLowerBarRequirement);
                    for(int m = 0; m < AuxLowerBarRequirement.Count; m++)
                    {
                        AuxLowerBarRequirement[m] = GarroTors.addTextToSlotAliwell(AuxLowerBarRequirement[m], upperText, lowerText, mainWindow._portalConfig.TextSize, mainWindow._portalConfig.SpacingText, textType);
                    }
                    LowerBarRequirement = GarroTors.addTextToSlotAliwell(LowerBarRequirement, upperText, lowerText, mainWindow._portalConfig.TextSize, mainWindow._portalConfig.SpacingText, textType);
                    break;

                // Lower only: just the lower auxiliary list is reset, and the upper meshes and
                // list keep their previous contents.
                case 1:
                    AuxLowerBarRequirement = new List<DMesh3>();

                    // The label rules are the same as in the lower half of the default branch, so
                    // an arch-1 call yields the same lower texts as a both-arch call.
                    upperText = ((alignerIndex < 10) ? "0" + alignerIndex.ToString() : alignerIndex.ToString()) + "L";
                    lowerText = id ?? "";
                    if (!string.IsNullOrWhiteSpace(mainWindow._modelExport.FixtureLineOnePattern) && !string.IsNullOrWhiteSpace(mainWindow._modelExport.FixtureLineTwoPattern))
                    {
                        upperText = GarroTors.ParseAlignerNamePattern(Utils.GetOrderPublicId(mainWindow.caseid), mainWindow._portalConfig.OrderReferenceNumber, mainWindow._modelExport.FixtureLineOnePattern, "Aligner", alignerNumber, Arches.Lower, "stl", mainWindow._portalConfig.DoctorName, mainWindow.PatientName).FileName;
                        lowerText = GarroTors.ParseAlignerNamePattern(Utils.GetOrderPublicId(mainWindow.caseid), mainWindow._portalConfig.OrderReferenceNumber, mainWindow._modelExport.FixtureLineTwoPattern, "Aligner", alignerNumber, Arches.Lower, "stl", mainWindow._portalConfig.DoctorName, mainWindow.PatientName).FileName;
                    }
                    LowerBarRequirement = GarroTors.ComputeNewAliwellAlignersBaseForAligners(AuxLowerBarRequirement);
                    for(int l = 0; l < AuxLowerBarRequirement.Count; l++)
                    {
                        AuxLowerBarRequirement[l] = GarroTors.addTextToSlotAliwell(AuxLowerBarRequirement[l], upperText, lowerText, mainWindow._portalConfig.TextSize, mainWindow._portalConfig.SpacingText, textType);
                    }
                    LowerBarRequirement = GarroTors.addTextToSlotAliwell(LowerBarRequirement, upperText, lowerText, mainWindow._portalConfig.TextSize, mainWindow._portalConfig.SpacingText, textType);
                    break;

                // Upper only: mirrors case 1 with the upper auxiliary list, the "U" suffix and
                // Arches.Upper, and leaves the lower meshes untouched.
                case 2:
                    AuxUpperBarRequirement = new List<DMesh3>();

                    upperText = ((alignerIndex < 10) ? "0" + alignerIndex.ToString() : alignerIndex.ToString()) + "U";
                    lowerText = id ?? "";
                    if (!string.IsNullOrWhiteSpace(mainWindow._modelExport.FixtureLineOnePattern) && !string.IsNullOrWhiteSpace(mainWindow._modelExport.FixtureLineTwoPattern))
                    {
                        upperText = GarroTors.ParseAlignerNamePattern(Utils.GetOrderPublicId(mainWindow.caseid), mainWindow._portalConfig.OrderReferenceNumber, mainWindow._modelExport.FixtureLineOnePattern, "Aligner", alignerNumber, Arches.Upper, "stl", mainWindow._portalConfig.DoctorName, mainWindow.PatientName).FileName;
                        lowerText = GarroTors.ParseAlignerNamePattern(Utils.GetOrderPublicId(mainWindow.caseid), mainWindow._portalConfig.OrderReferenceNumber, mainWindow._modelExport.FixtureLineTwoPattern, "Aligner", alignerNumber, Arches.Upper, "stl", mainWindow._portalConfig.DoctorName, mainWindow.PatientName).FileName;
                    }
                    UpperBarRequirement = GarroTors.ComputeNewAliwellAlignersBaseForAligners(AuxUpperBarRequirement);
                    for (int n = 0; n < AuxUpperBarRequirement.Count; n++)
                    {
                        AuxUpperBarRequirement[n] = GarroTors.addTextToSlotAliwell(AuxUpperBarRequirement[n], upperText, lowerText, mainWindow._portalConfig.TextSize, mainWindow._portalConfig.SpacingText, textType);
                    }
                    UpperBarRequirement = GarroTors.addTextToSlotAliwell(UpperBarRequirement, upperText, lowerText, mainWindow._portalConfig.TextSize, mainWindow._portalConfig.SpacingText, textType);
                    break;
            }
        }

        /// <summary>
        /// Builds ortho-automation bases from a single text line per arch. The text is composed
        /// once before the switch, so both arches share the same id and aligner suffix.
        /// </summary>
        public void ComputeOrthoAutomationRequirementBase(int textType, int alignerIndex = 0, int arch = 0)
        {
            var id = mainWindow.caseid.ToString();
            if (mainWindow.caseid.ToString().StartsWith("20"))
                id = id.Remove(0, 2);

            // The aligner suffix is added only when mainWindow.Aligner is set, and the index is
            // not padded. With index 5 this gives "-5", otherwise nothing.
            var alignerText = (mainWindow.Aligner) ? "-" + alignerIndex.ToString() : string.Empty;

            // With id "45678" and the suffix "-5", the upper text becomes "U 45678-5" before
            // GetTagText receives it with the patient name; its return value is the final text.
            string upperText = "U " + id + alignerText;
            upperText = GarroTors.GetTagText(upperText, mainWindow.PatientName);

            string lowerText = "L " + id + alignerText;
            lowerText = GarroTors.GetTagText(lowerText, mainWindow.PatientName);

            switch (arch)
            {
                // Both auxiliary lists are emptied here, and the main meshes are rebuilt from the
                // lower and upper texts respectively.
                default:
                    AuxLowerBarRequirement = new List<DMesh3>();
                    AuxUpperBarRequirement = new List<DMesh3>();
                    LowerBarRequirement = GarroTors.ComputeOrthoAutomationForAligners(lowerText, textType);
                    UpperBarRequirement = GarroTors.ComputeOrthoAutomationForAligners(upperText, textType);
                    break;

                // Only the lower auxiliary list and lower mesh change; the upper text computed
                // above goes unused in this branch.
                case 1:
                    AuxLowerBarRequirement = new List<DMesh3>();
                    LowerBarRequirement = GarroTors.ComputeOrthoAutomationForAligners(lowerText, textType);
                    break;

                case 2:
                    AuxUpperBarRequirement = new List<DMesh3>();
                    UpperBarRequirement = GarroTors.ComputeOrthoAutomationForAligners(upperText, textType);
                    break;
            }
        }

        /// <summary>
        /// Builds bases engraved with three text lines per arch. Size and spacing come from the
        /// parameters here rather than from the portal configuration.
        /// </summary>
        public void ComputeMaxFlexRequirementBase(double sizeText, double spacing, int textType, int alignerIndex = 0, int arch = 0)
        {
            string id = mainWindow.caseid.ToString();
            if (mainWindow.caseid.ToString().StartsWith("20"))
                id = id.Remove(0, 2);
            // Two-digit aligner number for the pattern parser, for example index 3 gives "03". It
            // is computed once and shared by every pattern call in this method.
            string alignerNumber = (alignerIndex < 10) ? "0" + alignerIndex.ToString() : alignerIndex.ToString();
            string text1 = string.Empty;
            string text2 = string.Empty;
            string text3 = string.Empty;

            switch (arch)
            {
                // Default branch: the upper base is built first, then the same three variables are
                // reassigned for the lower base.
                default:
                    AuxLowerBarRequirement = new List<DMesh3>();
                    AuxUpperBarRequirement = new List<DMesh3>();
                    // The first default line is the unpadded index ("3"), the second is the case
                    // id with an arch letter ("45678U"), and the third is the padded index with
                    // "R" ("03R").
                    text1 = alignerIndex.ToString() ?? "";
                    text2 = id + "U";
                    text3 = ((alignerIndex < 10) ? "0" + alignerIndex.ToString() : alignerIndex.ToString()) + "R";
                    // All three patterns (line one, line two and the auxiliary line) must be
                    // non-blank before any of them replaces the defaults.
                    if (!string.IsNullOrWhiteSpace(mainWindow._modelExport.FixtureLineOnePattern) && !string.IsNullOrWhiteSpace(mainWindow._modelExport.FixtureLineTwoPattern) && !string.IsNullOrWhiteSpace(mainWindow._modelExport.FixtureAuxiliaryLinePattern))
                    {
                        text1 = GarroTors.ParseAlignerNamePattern(Utils.GetOrderPublicId(mainWindow.caseid), mainWindow._portalConfig.OrderReferenceNumber, mainWindow._modelExport.FixtureLineOnePattern, "Aligner", alignerNumber, Arches.Upper, "stl", mainWindow._portalConfig.DoctorName, mainWindow.PatientName).FileName;
                        text2 = GarroTors.ParseAlignerNamePattern(Utils.GetOrderPublicId(mainWindow.caseid), mainWindow._portalConfig.OrderReferenceNumber, mainWindow._modelExport.FixtureLineTwoPattern, "Aligner", alignerNumber, Arches.Upper, "stl", mainWindow._portalConfig.DoctorName, mainWindow.PatientName).FileName;
                        text3 = GarroTors.ParseAlignerNamePattern(Utils.GetOrderPublicId(mainWindow.caseid), mainWindow._portalConfig.OrderReferenceNumber, mainWindow._modelExport.FixtureAuxiliaryLinePattern, "Aligner", alignerNumber, Arches.Upper, "stl", mainWindow._portalConfig.DoctorName, mainWindow.PatientName).FileName;
                    }
                    UpperBarRequirement = GarroTors.ComputeMaxFlexForAligners(text1, text2, text3, sizeText, spacing, textType);
                    // Lower defaults differ from the upper ones in the letters only: the second
                    // line ends in "L" and the third line also ends in "L" ("03L" for index 3).
                    text1 = alignerIndex.ToString() ?? "";
                    text2 = id + "L";
                    text3 = ((alignerIndex < 10) ? "0" + alignerIndex.ToString() : alignerIndex.ToString()) + "L";
                    if (!string.IsNullOrWhiteSpace(mainWindow._modelExport.FixtureLineOnePattern) && !string.IsNullOrWhiteSpace(mainWindow._modelExport.FixtureLineTwoPattern) && !string.IsNullOrWhiteSpace(mainWindow._modelExport.FixtureAuxiliaryLinePattern))
                    {
                        text1 = GarroTors.ParseAlignerNamePattern(Utils.GetOrderPublicId(mainWindow.caseid), mainWindow._portalConfig.OrderReferenceNumber, mainWindow._modelExport.FixtureLineOnePattern, "Aligner", alignerNumber, Arches.Lower, "stl", mainWindow._portalConfig.DoctorName, mainWindow.PatientName).FileName;
                        text2 = GarroTors.ParseAlignerNamePattern(Utils.GetOrderPublicId(mainWindow.caseid), mainWindow._portalConfig.OrderReferenceNumber, mainWindow._modelExport.FixtureLineTwoPattern, "Aligner", alignerNumber, Arches.Lower, "stl", mainWindow._portalConfig.DoctorName, mainWindow.PatientName).FileName;
                        text3 = GarroTors.ParseAlignerNamePattern(Utils.GetOrderPublicId(mainWindow.caseid), mainWindow._portalConfig.OrderReferenceNumber, mainWindow._modelExport.FixtureAuxiliaryLinePattern, "Aligner", alignerNumber, Arches.Lower, "stl", mainWindow._portalConfig.DoctorName, mainWindow.PatientName).FileName;
                    }
                    // The lower mesh is computed from the reassigned texts, so it never sees the
                    // upper strings.
                    LowerBarRequirement = GarroTors.ComputeMaxFlexForAligners(text1, text2, text3, sizeText, spacing, textType);
                    break;

                // Lower only: resets the lower auxiliary list and rebuilds the lower base with the
                // same defaults and pattern rule as the lower half of the default branch.
                case 1:
                    AuxLowerBarRequirement = new List<DMesh3>();
                    text1 = alignerIndex.ToString() ?? "";
                    text2 = id + "L";
                    text3 = ((alignerIndex < 10) ? "0" + alignerIndex.ToString() : alignerIndex.ToString()) + "L";
                    if (!string.IsNullOrWhiteSpace(mainWindow._modelExport.FixtureLineOnePattern) && !string.IsNullOrWhiteSpace(mainWindow._modelExport.FixtureLineTwoPattern) && !string.IsNullOrWhiteSpace(mainWindow._modelExport.FixtureAuxiliaryLinePattern))
                    {
                        text1 = GarroTors.ParseAlignerNamePattern(Utils.GetOrderPublicId(mainWindow.caseid), mainWindow._portalConfig.OrderReferenceNumber, mainWindow._modelExport.FixtureLineOnePattern, "Aligner", alignerNumber, Arches.Lower, "stl", mainWindow._portalConfig.DoctorName, mainWindow.PatientName).FileName;
                        text2 = GarroTors.ParseAlignerNamePattern(Utils.GetOrderPublicId(mainWindow.caseid), mainWindow._portalConfig.OrderReferenceNumber, mainWindow._modelExport.FixtureLineTwoPattern, "Aligner", alignerNumber, Arches.Lower, "stl", mainWindow._portalConfig.DoctorName, mainWindow.PatientName).FileName;
                        text3 = GarroTors.ParseAlignerNamePattern(Utils.GetOrderPublicId(mainWindow.caseid), mainWindow._portalConfig.OrderReferenceNumber, mainWindow._modelExport.FixtureAuxiliaryLinePattern, "Aligner", alignerNumber, Arches.Lower, "stl", mainWindow._portalConfig.DoctorName, mainWindow.PatientName).FileName;
                    }
                    LowerBarRequirement = GarroTors.ComputeMaxFlexForAligners(text1, text2, text3, sizeText, spacing, textType);
                    break;

                // Upper only: both auxiliary lists are emptied here, then only the upper base is
                // computed, using the same texts as the upper half of the default branch.
                case 2:
                    AuxLowerBarRequirement = new List<DMesh3>();
                    AuxUpperBarRequirement = new List<DMesh3>();
                    text1 = alignerIndex.ToString() ?? "";
                    text2 = id + "U";
                    text3 = ((alignerIndex < 10) ? "0" + alignerIndex.ToString() : alignerIndex.ToString()) + "R";
                    if (!string.IsNullOrWhiteSpace(mainWindow._modelExport.FixtureLineOnePattern) && !string.IsNullOrWhiteSpace(mainWindow._modelExport.FixtureLineTwoPattern) && !string.IsNullOrWhiteSpace(mainWindow._modelExport.FixtureAuxiliaryLinePattern))
                    {
                        text1 = GarroTors.ParseAlignerNamePattern(Utils.GetOrderPublicId(mainWindow.caseid), mainWindow._portalConfig.OrderReferenceNumber, mainWindow._modelExport.FixtureLineOnePattern, "Aligner", alignerNumber, Arches.Upper, "stl", mainWindow._portalConfig.DoctorName, mainWindow.PatientName).FileName;
                        text2 = GarroTors.ParseAlignerNamePattern(Utils.GetOrderPublicId(mainWindow.caseid), mainWindow._portalConfig.OrderReferenceNumber, mainWindow._modelExport.FixtureLineTwoPattern, "Aligner", alignerNumber, Arches.Upper, "stl", mainWindow._portalConfig.DoctorName, mainWindow.PatientName).FileName;
                        text3 = GarroTors.ParseAlignerNamePattern(Utils.GetOrderPublicId(mainWindow.caseid), mainWindow._portalConfig.OrderReferenceNumber, mainWindow._modelExport.FixtureAuxiliaryLinePattern, "Aligner", alignerNumber, Arches.Upper, "stl", mainWindow._portalConfig.DoctorName, mainWindow.PatientName).FileName;
                    }
                    UpperBarRequirement = GarroTors.ComputeMaxFlexForAligners(text1, text2, text3, sizeText, spacing, textType);
                    break;
            }
        }

        /// <summary>
        /// Builds one-line bar bases. Unlike the Aliwell, ortho and MaxFlex builders, it leaves the
        /// auxiliary lists as they are, and it passes centered through along with the constants 0
        /// and false.
        /// </summary>
        public void ComputeStandardRequirementBase(int textType, bool centered = true, int alignerIndex = 0, int arch = 0)
        {
            string id = mainWindow.caseid.ToString();
            if (mainWindow.caseid.ToString().StartsWith("20"))
                id = id.Remove(0, 2);

            string tex1 = "";
            string tex2 = "";

            switch (arch)
            {
                default:
                    // Each label is "U " or "L ", then the shortened id, then "-" and the unpadded
                    // index when mainWindow.Aligner is set. For example, "L 45678-12".
                    tex1 = "U " + id + ((mainWindow.Aligner) ? "-" + alignerIndex.ToString() : string.Empty);
                    tex2 = "L " + id + ((mainWindow.Aligner) ? "-" + alignerIndex.ToString() : string.Empty);
                    tex1 = GarroTors.GetTagText(tex1, mainWindow.PatientName);
                    tex2 = GarroTors.GetTagText(tex2, mainWindow.PatientName);
                    // Upper and lower meshes are computed independently with identical settings,
                    // so their order here does not matter.
                    UpperBarRequirement = GarroTors.ComputeBarRequirementBaseForAligners(tex1, textType, centered, 0, false);
                    LowerBarRequirement = GarroTors.ComputeBarRequirementBaseForAligners(tex2, textType, centered, 0, false);
                    break;

                case 1:
                    // Arch 1 builds only the lower text and mesh, leaving tex1 empty and
                    // UpperBarRequirement unchanged.
                    tex2 = "L " + id + ((mainWindow.Aligner) ? "-" + alignerIndex.ToString() : string.Empty);
                    tex2 = GarroTors.GetTagText(tex2, mainWindow.PatientName);
                    LowerBarRequirement = GarroTors.ComputeBarRequirementBaseForAligners(tex2, textType, centered, 0, false);
                    break;

                case 2:
                    // Arch 2 builds only the upper text and mesh, leaving LowerBarRequirement
                    // unchanged.
                    tex1 = "U " + id + ((mainWindow.Aligner) ? "-" + alignerIndex.ToString() : string.Empty);
                    tex1 = GarroTors.GetTagText(tex1, mainWindow.PatientName);
                    UpperBarRequirement = GarroTors.ComputeBarRequirementBaseForAligners(tex1, textType, centered, 0, false);
                    break;
            }
        }

        /// <summary>
        /// Uses the same label rules and arch selection as the standard builder, but produces the
        /// meshes with ComputeParaSolidAsArcadBaseForAligners, passing 0 as its last argument.
        /// </summary>
        public void ComputeParaSolidAsGalronexRequirementBase(int textType, bool centered = true, int alignerIndex = 0, int arch = 0)
        {
            string id = mainWindow.caseid.ToString();
            if (mainWindow.caseid.ToString().StartsWith("20"))
                id = id.Remove(0, 2);
            string tex1 = "";
            string tex2 = "";

            switch (arch)
            {
                default:
                    tex1 = "U " + id + ((mainWindow.Aligner) ? "-" + alignerIndex.ToString() : string.Empty);
                    tex2 = "L " + id + ((mainWindow.Aligner) ? "-" + alignerIndex.ToString() : string.Empty);
                    tex1 = GarroTors.GetTagText(tex1, mainWindow.PatientName);
                    tex2 = GarroTors.GetTagText(tex2, mainWindow.PatientName);
                    // Both arches get their own text, and the two meshes are built with the same
                    // textType and centered values.
                    UpperBarRequirement = GarroTors.ComputeParaSolidAsArcadBaseForAligners(tex1, textType, centered, 0);
                    LowerBarRequirement = GarroTors.ComputeParaSolidAsArcadBaseForAligners(tex2, textType, centered, 0);
                    break;

                // Only the lower arch is relabelled and rebuilt here.
                case 1:
                    tex2 = "L " + id + ((mainWindow.Aligner) ? "-" + alignerIndex.ToString() : string.Empty);
                    tex2 = GarroTors.GetTagText(tex2, mainWindow.PatientName);
                    LowerBarRequirement = GarroTors.ComputeParaSolidAsArcadBaseForAligners(tex2, textType, centered, 0);
                    break;

                // Only the upper arch is relabelled and rebuilt here.
                case 2:
                    tex1 = "U " + id + ((mainWindow.Aligner) ? "-" + alignerIndex.ToString() : string.Empty);
                    tex1 = GarroTors.GetTagText(tex1, mainWindow.PatientName);
                    UpperBarRequirement = GarroTors.ComputeParaSolidAsArcadBaseForAligners(tex1, textType, centered, 0);
                    break;
            }
        }

        /// <summary>
        /// Rebuilds only the lower base. The aligner index arrives as a string, and textType
        /// selects between a compact label built from CaseID and a tagged label built from
        /// mainWindow.caseid.
        /// </summary>
        public void ComputeLowerGebissRequirementBase(int barType, string alignerIndex, bool centered = false, int textType = 0, double length = 0)
        {
            // A one-character index is left-padded, so "3" becomes "03". Longer and empty strings
            // pass through unchanged, and a null string would throw on Length.
            if (alignerIndex.Length == 1)
                alignerIndex = "0" + alignerIndex;

            // When textType is 0, the compact branch below runs; any other value takes the tagged
            // branch.
            if (textType == 0)
            {
                // This branch formats CaseID with the invariant culture rather than reading
                // mainWindow.caseid, and strips a leading "20" with Substring.
                String text = CaseID.ToString(CultureInfo.InvariantCulture);

                if (text.StartsWith("20", StringComparison.OrdinalIgnoreCase))
                {
                    text = text.Substring(2);
                }

                // The compact label has no spaces or separator. For example, id "45678" and index
                // "03" give "L4567803". barType and centered go to the Gebiss routine.
                string text2 = "L" + text + alignerIndex;
                LowerBarRequirement = GarroTors.ComputeGebissRequirementBaseForAligners(text2, barType, centered);
            }
            else
            {
                // The tagged branch uses the same shortening of mainWindow.caseid as the other
                // builders.
                string id = mainWindow.caseid.ToString();
                if (mainWindow.caseid.ToString().StartsWith("20"))
                    id = id.Remove(0, 2);

                // Here the padded index follows a dash only when mainWindow.Aligner is set, giving
                // for example "L 45678-03". The tagged text and length go to the bar routine.
                string text2 = "L " + id + ((mainWindow.Aligner) ? "-" + alignerIndex : string.Empty);
                text2 = GarroTors.GetTagText(text2, mainWindow.PatientName);
                LowerBarRequirement = GarroTors.ComputeBarRequirementBaseForAligners(text2, barType, centered, length);
            }

        }

        /// <summary>
        /// Upper counterpart of the lower builder. Here bar_type, not textType, selects the branch,
        /// and textType is what the Gebiss and bar routines receive.
        /// </summary>
        public void ComputeUpperGebissRequirementBase(int textType,string alignerIndex, bool centered = false, int bar_type = 0, double length = 0)
        {
            if (alignerIndex.Length == 1)
                alignerIndex = "0" + alignerIndex;

            // When bar_type is 0, the compact label is built; any other value builds the tagged
            // label.
            if (bar_type == 0)
            {
                String text = CaseID.ToString(CultureInfo.InvariantCulture);

                if (text.StartsWith("20", StringComparison.OrdinalIgnoreCase))
                {
                    text = text.Substring(2);
                }

                // Compact upper label, for example "U4567803" for id "45678" and index "03".
                string text2 = "U" + text + alignerIndex;
                UpperBarRequirement = GarroTors.ComputeGebissRequirementBaseForAligners(text2, textType, centered);
            }
            else
            {
                string id = mainWindow.caseid.ToString();
                if (mainWindow.caseid.ToString().StartsWith("20"))
                    id = id.Remove(0, 2);

                // Tagged upper label, for example "U 45678-03" when mainWindow.Aligner is set, or
                // "U 45678" when it is not.
                string text2 = "U " + id + ((mainWindow.Aligner) ? "-" + alignerIndex : string.Empty);
                text2 = GarroTors.GetTagText(text2, mainWindow.PatientName);
                UpperBarRequirement = GarroTors.ComputeBarRequirementBaseForAligners(text2, textType, centered, length);
            }
            
        }

        /// <summary>
        /// Returns a support base for one arch instead of storing it. Its label follows the tagged
        /// rules, and withText set to false leaves the label as an empty string.
        /// </summary>
        public DMesh3 ComputeSupportBase(bool withText, Arches arc, string alignerIndex, double length = 0)
        {
            // The same one-character padding applies, so "7" becomes "07" before it is used in the
            // label.
            if (alignerIndex.Length == 1)
                alignerIndex = "0" + alignerIndex;

            var id = mainWindow.caseid.ToString();
            if (mainWindow.caseid.ToString().StartsWith("20"))
                id = id.Remove(0, 2);

            var text = "";

            if (withText)
            {
                // Any arch other than Arches.Upper takes the "L " prefix.
                if (arc == Arches.Upper)
                    text = "U " + id + ((mainWindow.Aligner) ? "-" + alignerIndex : string.Empty);
                else
                    text = "L " + id + ((mainWindow.Aligner) ? "-" + alignerIndex : string.Empty);

                // Only texts built in this branch pass through GetTagText with the patient name;
                // the empty label goes to the bar builder unchanged.
                text = GarroTors.GetTagText(text, mainWindow.PatientName);
            }            

            // create support bar here
            var supportBase = ComputeBarBaseForAligners(text, length);

            return supportBase;
        }

        private DMesh3 ComputeBarBaseForAligners(string text, double length = 0)
        {
            return new DMesh3();
        }

        /// <summary>
        /// Reads the exclusion-area mesh from Library/exclusion_area_180.stl under the application
        /// base directory, colours it grey and computes its normals.
        /// </summary>
        public void LoadExclusionAreaForAligners()
        {
            // Load exclusion area
            var exclusionAreaPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Library", "exclusion_area_180.stl");

            // When the file is absent, the method returns at once and ExclusionArea keeps whatever
            // it held before.
            if (!File.Exists(exclusionAreaPath)) return;

            // The mesh read from the file is wrapped in a DMesh3Splitteable, and this new object
            // replaces any previous ExclusionArea.
            ExclusionArea = new DMesh3Splitteable(StandardMeshReader.ReadMesh(exclusionAreaPath));

            // Enabling vertex colours with Colorf.Grey gives the mesh a grey per-vertex colour
            // before the loop below sets individual vertices.
            ExclusionArea.EnableVertexColors(Colorf.Grey);
            for (int i = 1; i < ExclusionArea.VertexCount; i++)
                ExclusionArea.SetVertexColor(i, Colorf.Grey);

            // Normals are computed after the mesh is loaded and coloured, so the mesh has vertex
            // normals when the method returns.
            MeshNormals.QuickCompute(ExclusionArea);
        }
    }
}
