/*
 * Two helpers for placing a marker on a tooth: one chooses which tooth of an arch should carry it,
 * the other casts a ray through a tooth's mesh to find the spot for the mark.
 * lookingForToothToMark scans the teeth of one arch for those without attachments, skipping
 * indices 1, 16, 17 and 32. It returns whichever candidate sits closer to its own end of the arch,
 * together with that tooth's ObjectId. getIndexForMarkInTooth builds the ray from the tooth's
 * bounding box, steered by the axis field and the sign fields xu_pos, yu_pos, zu_pos for upper
 * teeth or xl_pos, yl_pos, zl_pos for lower teeth. Both read the shared Teeth collection, and the
 * second caches the success of GetMeshPosition in PositionFounded.
 */
using GarroLix.Modeling;
using GarroLix.Revision;
using GarroLix.Tools;
using g3;
using GCode;
using QRCoder;
using SimpleVM;
using SimpleVM.Dental;
using System;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using TorviLio;
using System.IO.Compression;

using FonctionMesh;

namespace GarroLix
{
    public partial class MainModel
    {
        #region Fonction

        /// <summary>
        /// Recherche un dent en déplacement pour y rajouter les informations de la marques et retourne son index au cas où la marque est déjà sur une dent.
        /// </summary>
        private int lookingForToothToMark(Arches arch, out string objectId)
        {
            // Starting bounds for the upper arch. The scan below only ever raises toothMinusOrigin
            // and lowers toothMaxOrigin, so 2 acts as a floor and 15 as a ceiling for the two
            // results.
            int toothMinusOrigin = 2, toothMaxOrigin = 15;
            // Any arch value other than Upper takes the lower bounds 18 and 31, which are the
            // upper ones shifted by sixteen.
            if (arch != Arches.Upper)
            {
                toothMinusOrigin = 18;
                toothMaxOrigin = 31;
            }
            //determination des dents qui ont des marqueurs
            //recherche des premiers 1er à 16eme puis 17eme a 32eme ayant pas de marqueur
            foreach (var p in Teeth.Values.Where(p=> p.Arch == arch))
            {
                //test si dent inferieure a minus ou superieur a max
                if (p.Index > toothMinusOrigin && p.Attachments.Count == 0 && p.Index != 17 && p.Index != 32 && p.Index != 1 && p.Index != 16)
                {
                    // This is a running maximum over the free teeth: no attachments, and not index
                    // 1, 16, 17 or 32. After the loop toothMinusOrigin holds the highest such
                    // index, or keeps its start value when none is above it. The outcome does not
                    // depend on the order in which Teeth is enumerated.
                    toothMinusOrigin = p.Index;
                }
                // This is a running minimum over the same candidates, so toothMaxOrigin ends as
                // the lowest free index, capped at 15 (31 on the lower arch). Example: free teeth
                // 3, 4, 12 and 14 leave toothMinusOrigin at 14 and toothMaxOrigin at 3.
                if (p.Index < toothMaxOrigin && p.Attachments.Count == 0 && p.Index != 17 && p.Index != 32 && p.Index != 1 && p.Index != 16)
                {
                    toothMaxOrigin = p.Index;
                }
            }
            //determination le resultat
            if (arch == Arches.Upper)
            {
                // Stays 0 when no tooth in Teeth carries the chosen index, and 0 is then what the
                // method returns.
                int result = 0;
                // Compares how far the highest candidate lies from 16 with how far the lowest lies
                // from 1, and keeps the closer one; a tie keeps the highest. With 14 and 3: 2 <=
                // 2, so 14 wins. With free teeth 5 and 10: 6 <= 4 fails, so 5 wins. With no free
                // tooth the defaults give 14 <= 14, and tooth 2 is chosen.
                if (16 - toothMinusOrigin <= toothMaxOrigin - 1)
                {
                    // This lookup walks every tooth, not only those of arch, and copies back
                    // nothing but the matching Index. So result ends as either the chosen index or
                    // 0.
                    foreach (var key in Teeth.Keys)
                    {
                        Tooth t = Teeth[key];
                        if (t.Index == toothMinusOrigin)
                        {
                            result = t.Index;
                        }
                    }
                }
                else
                {
                    // Same lookup for the lowest candidate when it sits nearer to its end of the
                    // arch.
                    foreach (var key in Teeth.Keys)
                    {
                        Tooth t = Teeth[key];

                        if (t.Index == toothMaxOrigin)
                        {
                            result = t.Index;
                        }
                    }
                }
                // ObjectId is read from the first tooth whose index equals result, and stays null
                // when no tooth has that index.
                objectId = Teeth.Values.FirstOrDefault(p => p.Index == result)?.ObjectId;
                // The returned value is a tooth Index, not a key of the Teeth collection.
                return result;
            }
            else
            {
                // As on the upper arch, result stays 0 when no tooth has the chosen index.
                int result = 0;
                // The same rule is shifted to the lower arch: the highest candidate's distance
                // from 32 is weighed against the lowest candidate's distance from 17. Example:
                // free teeth 20 and 30 give 2 <= 3, so 30 is chosen. With no free tooth the
                // defaults give 14 <= 14 and pick 18.
                if (32 - toothMinusOrigin <= toothMaxOrigin - 17)
                {
                    foreach (var key in Teeth.Keys)
                    {
                        Tooth t = Teeth[key];
                        if (t.Index == toothMinusOrigin)
                        {
                            result = t.Index;
                        }
                    }
                }
                else
                {
                    // Lowest lower-arch candidate wins here; the lookup again scans all teeth of
                    // both arches.
                    foreach (var key in Teeth.Keys)
                    {
                        Tooth t = Teeth[key];

                        if (t.Index == toothMaxOrigin)
                        {
                            result = t.Index;
                        }
                    }
                }
                // The same reading applies on the lower arch, with a null ObjectId when no tooth
                // has the chosen index.
                objectId = Teeth.Values.FirstOrDefault(p => p.Index == result)?.ObjectId;
                // Returns the lower-arch tooth Index, or 0 when the lookup found nothing.
                return result;
            }
        }

        /// <summary>
        /// Retourne l'index de la case marque == indique la dent oû se trouve le marqueur.
        /// </summary>
        private int getIndexForMarkInTooth(int index)
        {
            // Returned unchanged when the mesh position cannot be established, so callers see -1
            // in that case.
            int toothStateIndex = -1;
            // GetMeshPosition runs only while PositionFounded is false, and its outcome is stored
            // there. A success is therefore kept for later calls, while a failure is retried on
            // the next call.
            if (!PositionFounded) PositionFounded = this.GetMeshPosition();
            if (PositionFounded)
            {
                Vector3d origin, direction;
                // Bounding box of the tooth's model. In every branch below, its Center plus or
                // minus a quarter of its Depth fixes the ray start, whichever axis the offset runs
                // along.
                AxisAlignedBox3d box = BoundsUtil.Bounds(this.GetTooth(index).Model);
                // The axis field selects the ray layout: 0 and 1 have their own cases, and every
                // other value falls to default.
                switch (axis)
                {
                    case 0:
                        // Upper teeth read xu_pos, yu_pos and zu_pos; lower teeth read xl_pos,
                        // yl_pos and zl_pos. Apart from the == 0 tests that pick a branch, only
                        // the sign of these fields counts: above zero is one side, while zero or
                        // below is the other.
                        if (this.GetTooth(index).Arch == Arches.Upper)
                        {
                            // With yu_pos zero, the origin moves along z and the second vector
                            // runs along y. Otherwise the origin moves along y and the second
                            // vector runs along z.
                            if (yu_pos == 0)
                            {
                                if (zu_pos > 0)
                                {
                                    // The origin is offset toward +z by Depth/4 from the center.
                                    // Example: a center of (1, 2, 3) and a Depth of 8 give the
                                    // origin (1, 2, 5).
                                    origin = new Vector3d(box.Center.x, box.Center.y, box.Center.z + box.Depth / 4);
                                    // The second vector copies origin.x and origin.z and sets y to
                                    // +1000 or -1000. It starts at +1000, flips once if xu_pos is
                                    // not positive, and flips again if index is above 8.
                                    if (xu_pos > 0)
                                    {
                                        // Indices up to 8 and those above take opposite signs, so
                                        // the two halves of the arch aim the second vector in
                                        // opposite directions along y.
                                        if (index <= 8) direction = new Vector3d(origin.x, 1000, origin.z);
                                        else direction = new Vector3d(origin.x, -1000, origin.z);
                                    }
                                    else
                                    {
                                        if (index <= 8) direction = new Vector3d(origin.x, -1000, origin.z);
                                        else direction = new Vector3d(origin.x, 1000, origin.z);
                                    }
                                }
                                else
                                {
                                    // A zu_pos of zero or below shifts the origin toward -z, and
                                    // every sign chosen below is the reverse of the +z branch.
                                    origin = new Vector3d(box.Center.x, box.Center.y, box.Center.z - box.Depth / 4);
                                    if (xu_pos > 0)
                                    {
                                        if (index <= 8) direction = new Vector3d(origin.x, -1000, origin.z);
                                        else direction = new Vector3d(origin.x, 1000, origin.z);
                                    }
                                    else
                                    {
                                        if (index <= 8) direction = new Vector3d(origin.x, 1000, origin.z);
                                        else direction = new Vector3d(origin.x, -1000, origin.z);
                                    }
                                }
                            }
                            else
                            {
                                // With non-zero yu_pos, the origin shifts by Depth/4 along y
                                // toward the sign of yu_pos. The second vector keeps origin.x and
                                // origin.y and sets z to ±1000.
                                if (yu_pos > 0)
                                {
                                    // A positive yu_pos with positive xu_pos and index up to 8
                                    // gives z = +1000; each of the other two conditions failing
                                    // flips that sign.
                                    origin = new Vector3d(box.Center.x, box.Center.y + box.Depth / 4, box.Center.z);
                                    if (xu_pos > 0)
                                    {
                                        if (index <= 8) direction = new Vector3d(origin.x, origin.y, 1000);
                                        else direction = new Vector3d(origin.x, origin.y, -1000);
                                    }
                                    else
                                    {
                                        if (index <= 8) direction = new Vector3d(origin.x, origin.y, -1000);
                                        else direction = new Vector3d(origin.x, origin.y, 1000);
                                    }
                                }
                                else
                                {
                                    // A negative yu_pos mirrors the +y branch, so each z sign
                                    // below is reversed.
                                    origin = new Vector3d(box.Center.x, box.Center.y - box.Depth / 4, box.Center.z);
                                    if (xu_pos > 0)
                                    {
                                        if (index <= 8) direction = new Vector3d(origin.x, origin.y, -1000);
                                        else direction = new Vector3d(origin.x, origin.y, 1000);
                                    }
                                    else
                                    {
                                        if (index <= 8) direction = new Vector3d(origin.x, origin.y, 1000);
                                        else direction = new Vector3d(origin.x, origin.y, -1000);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The lower arch uses the same layout with the l fields and splits at
                            // index 24 instead of 8. Every sign is the reverse of the upper case:
                            // a +z offset, positive xl_pos and index up to 24 give y = -1000.
                            if (yl_pos == 0)
                            {
                                if (zl_pos > 0)
                                {
                                    origin = new Vector3d(box.Center.x, box.Center.y, box.Center.z + box.Depth / 4);
                                    if (xl_pos > 0)
                                    {
                                        // Example: zl_pos 1 and xl_pos 1 give y = -1000 for index
                                        // 20, and y = +1000 for index 28.
                                        if (index <= 24) direction = new Vector3d(origin.x, -1000, origin.z);
                                        else direction = new Vector3d(origin.x, 1000, origin.z);
                                    }
                                    else
                                    {
                                        if (index <= 24) direction = new Vector3d(origin.x, 1000, origin.z);
                                        else direction = new Vector3d(origin.x, -1000, origin.z);
                                    }
                                }
                                else
                                {
                                    // A zl_pos of zero or below moves the origin toward -z and
                                    // reverses the signs of the +z branch.
                                    origin = new Vector3d(box.Center.x, box.Center.y, box.Center.z - box.Depth / 4);
                                    if (xl_pos > 0)
                                    {
                                        if (index <= 24) direction = new Vector3d(origin.x, 1000, origin.z);
                                        else direction = new Vector3d(origin.x, -1000, origin.z);
                                    }
                                    else
                                    {
                                        if (index <= 24) direction = new Vector3d(origin.x, -1000, origin.z);
                                        else direction = new Vector3d(origin.x, 1000, origin.z);
                                    }
                                }
                            }
                            else
                            {
                                // With non-zero yl_pos the offset is along y and the second vector
                                // runs along z, again reversed against the upper arch: +y,
                                // positive xl_pos and index up to 24 give z = -1000.
                                if (yl_pos > 0)
                                {
                                    origin = new Vector3d(box.Center.x, box.Center.y + box.Depth / 4, box.Center.z);
                                    if (xl_pos > 0)
                                    {
                                        if (index <= 24) direction = new Vector3d(origin.x, origin.y, -1000);
                                        else direction = new Vector3d(origin.x, origin.y, 1000);
                                    }
                                    else
                                    {
                                        if (index <= 24) direction = new Vector3d(origin.x, origin.y, 1000);
                                        else direction = new Vector3d(origin.x, origin.y, -1000);
                                    }
                                }
                                else
                                {
                                    origin = new Vector3d(box.Center.x, box.Center.y - box.Depth / 4, box.Center.z);
                                    if (xl_pos > 0)
                                    {
                                        if (index <= 24) direction = new Vector3d(origin.x, origin.y, 1000);
                                        else direction = new Vector3d(origin.x, origin.y, -1000);
                                    }
                                    else
                                    {
                                        if (index <= 24) direction = new Vector3d(origin.x, origin.y, -1000);
                                        else direction = new Vector3d(origin.x, origin.y, 1000);
                                    }
                                }
                            }
                        }
                        break;
                    // axis 1 moves the zero test and one offset onto x, and the side of the ray is
                    // chosen by the sign of yu_pos or yl_pos.
                    case 1:
                        if (this.GetTooth(index).Arch == Arches.Upper)
                        {
                            // With zero xu_pos the offset is along z and the second vector runs
                            // along x. The starting sign is negative here: +z, positive yu_pos and
                            // index up to 8 give x = -1000.
                            if (xu_pos == 0)
                            {
                                if (zu_pos > 0)
                                {
                                    origin = new Vector3d(box.Center.x, box.Center.y, box.Center.z + box.Depth / 4);
                                    if (yu_pos > 0)
                                    {
                                        if (index <= 8) direction = new Vector3d(-1000, origin.y, origin.z);
                                        else direction = new Vector3d(1000, origin.y, origin.z);
                                    }
                                    else
                                    {
                                        if (index <= 8) direction = new Vector3d(1000, origin.y, origin.z);
                                        else direction = new Vector3d(-1000, origin.y, origin.z);
                                    }
                                }
                                else
                                {
                                    origin = new Vector3d(box.Center.x, box.Center.y, box.Center.z - box.Depth / 4);
                                    if (yu_pos > 0)
                                    {
                                        if (index <= 8) direction = new Vector3d(1000, origin.y, origin.z);
                                        else direction = new Vector3d(-1000, origin.y, origin.z);
                                    }
                                    else
                                    {
                                        if (index <= 8) direction = new Vector3d(-1000, origin.y, origin.z);
                                        else direction = new Vector3d(1000, origin.y, origin.z);
                                    }
                                }
                            }
                            else
                            {
                                // With non-zero xu_pos the origin moves by Depth/4 along x toward
                                // its sign, and the second vector runs along z. It starts at +1000
                                // for +x, positive yu_pos and index up to 8.
                                if (xu_pos > 0)
                                {
                                    origin = new Vector3d(box.Center.x + box.Depth / 4, box.Center.y, box.Center.z);
                                    if (yu_pos > 0)
                                    {
                                        if (index <= 8) direction = new Vector3d(origin.x, origin.y, 1000);
                                        else direction = new Vector3d(origin.x, origin.y, -1000);
                                    }
                                    else
                                    {
                                        if (index <= 8) direction = new Vector3d(origin.x, origin.y, -1000);
                                        else direction = new Vector3d(origin.x, origin.y, 1000);
                                    }
                                }
                                else
                                {
                                    origin = new Vector3d(box.Center.x - box.Depth / 4, box.Center.y, box.Center.z);
                                    if (yu_pos > 0)
                                    {
                                        if (index <= 8) direction = new Vector3d(origin.x, origin.y, -1000);
                                        else direction = new Vector3d(origin.x, origin.y, 1000);
                                    }
                                    else
                                    {
                                        if (index <= 8) direction = new Vector3d(origin.x, origin.y, 1000);
                                        else direction = new Vector3d(origin.x, origin.y, -1000);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Lower arch with zero xl_pos: the signs match the upper branch above,
                            // with x = -1000 for +z, positive yl_pos and index up to 24.
                            if (xl_pos == 0)
                            {
                                if (zl_pos > 0)
                                {
                                    origin = new Vector3d(box.Center.x, box.Center.y, box.Center.z + box.Depth / 4);
                                    if (yl_pos > 0)
                                    {
                                        if (index <= 24) direction = new Vector3d(-1000, origin.y, origin.z);
                                        else direction = new Vector3d(1000, origin.y, origin.z);
                                    }
                                    else
                                    {
                                        if (index <= 24) direction = new Vector3d(1000, origin.y, origin.z);
                                        else direction = new Vector3d(-1000, origin.y, origin.z);
                                    }
                                }
                                else
                                {
                                    origin = new Vector3d(box.Center.x, box.Center.y, box.Center.z - box.Depth / 4);
                                    if (yl_pos > 0)
                                    {
                                        if (index <= 24) direction = new Vector3d(1000, origin.y, origin.z);
                                        else direction = new Vector3d(-1000, origin.y, origin.z);
                                    }
                                    else
                                    {
                                        if (index <= 24) direction = new Vector3d(-1000, origin.y, origin.z);
                                        else direction = new Vector3d(1000, origin.y, origin.z);
                                    }
                                }
                            }
                            else
                            {
                                // Lower arch with non-zero xl_pos: the z signs are the reverse of
                                // the upper arch, with -1000 for +x, positive yl_pos and index up
                                // to 24.
                                if (xl_pos > 0)
                                {
                                    origin = new Vector3d(box.Center.x + box.Depth / 4, box.Center.y, box.Center.z);
                                    if (yl_pos > 0)
                                    {
                                        if (index <= 24) direction = new Vector3d(origin.x, origin.y, -1000);
                                        else direction = new Vector3d(origin.x, origin.y, 1000);
                                    }
                                    else
                                    {
                                        if (index <= 24) direction = new Vector3d(origin.x, origin.y, 1000);
                                        else direction = new Vector3d(origin.x, origin.y, -1000);
                                    }
                                }
                                else
                                {
                                    origin = new Vector3d(box.Center.x - box.Depth / 4, box.Center.y, box.Center.z);
                                    if (yl_pos > 0)
                                    {
                                        if (index <= 24) direction = new Vector3d(origin.x, origin.y, 1000);
                                        else direction = new Vector3d(origin.x, origin.y, -1000);
                                    }
                                    else
                                    {
                                        if (index <= 24) direction = new Vector3d(origin.x, origin.y, -1000);
                                        else direction = new Vector3d(origin.x, origin.y, 1000);
                                    }
                                }
                            }
                        }
                        break;
                    // Every other axis value lands here. The zero test is on x, the origin moves
                    // along y (x zero) or along x, and the sign of zu_pos or zl_pos steers the
                    // second vector.
                    default:
                        if (this.GetTooth(index).Arch == Arches.Upper)
                        {
                            // With zero xu_pos the offset is along y and the second vector runs
                            // along x: +1000 for +y, positive zu_pos and index up to 8.
                            if (xu_pos == 0)
                            {
                                if (yu_pos > 0)
                                {
                                    origin = new Vector3d(box.Center.x, box.Center.y + box.Depth / 4, box.Center.z);
                                    if (zu_pos > 0)
                                    {
                                        if (index <= 8) direction = new Vector3d(1000, origin.y, origin.z);
                                        else direction = new Vector3d(-1000, origin.y, origin.z);
                                    }
                                    else
                                    {
                                        if (index <= 8) direction = new Vector3d(-1000, origin.y, origin.z);
                                        else direction = new Vector3d(1000, origin.y, origin.z);
                                    }
                                }
                                else
                                {
                                    origin = new Vector3d(box.Center.x, box.Center.y - box.Depth / 4, box.Center.z);
                                    if (zu_pos > 0)
                                    {
                                        if (index <= 8) direction = new Vector3d(-1000, origin.y, origin.z);
                                        else direction = new Vector3d(1000, origin.y, origin.z);
                                    }
                                    else
                                    {
                                        if (index <= 8) direction = new Vector3d(1000, origin.y, origin.z);
                                        else direction = new Vector3d(-1000, origin.y, origin.z);
                                    }
                                }
                            }
                            else
                            {
                                // With non-zero xu_pos the offset is along x and the second vector
                                // runs along y: +1000 for +x, positive zu_pos and index up to 8.
                                if (xu_pos > 0)
                                {
                                    origin = new Vector3d(box.Center.x + box.Depth / 4, box.Center.y, box.Center.z);
                                    if (zu_pos > 0)
                                    {
                                        if (index <= 8) direction = new Vector3d(origin.x, 1000, origin.z);
                                        else direction = new Vector3d(origin.x, -1000, origin.z);
                                    }
                                    else
                                    {
                                        if (index <= 8) direction = new Vector3d(origin.x, -1000, origin.z);
                                        else direction = new Vector3d(origin.x, 1000, origin.z);
                                    }
                                }
                                else
                                {
                                    origin = new Vector3d(box.Center.x - box.Depth / 4, box.Center.y, box.Center.z);
                                    if (zu_pos > 0)
                                    {
                                        if (index <= 8) direction = new Vector3d(origin.x, -1000, origin.z);
                                        else direction = new Vector3d(origin.x, 1000, origin.z);
                                    }
                                    else
                                    {
                                        if (index <= 8) direction = new Vector3d(origin.x, 1000, origin.z);
                                        else direction = new Vector3d(origin.x, -1000, origin.z);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // On the lower arch both branches reverse the upper signs. A positive
                            // offset side, positive zl_pos and index up to 24 give -1000.
                            if (xl_pos == 0)
                            {
                                if (yl_pos > 0)
                                {
                                    origin = new Vector3d(box.Center.x, box.Center.y + box.Depth / 4, box.Center.z);
                                    if (zl_pos > 0)
                                    {
                                        if (index <= 24) direction = new Vector3d(-1000, origin.y, origin.z);
                                        else direction = new Vector3d(1000, origin.y, origin.z);
                                    }
                                    else
                                    {
                                        if (index <= 24) direction = new Vector3d(1000, origin.y, origin.z);
                                        else direction = new Vector3d(-1000, origin.y, origin.z);
                                    }
                                }
                                else
                                {
                                    origin = new Vector3d(box.Center.x, box.Center.y - box.Depth / 4, box.Center.z);
                                    if (zl_pos > 0)
                                    {
                                        if (index <= 24) direction = new Vector3d(1000, origin.y, origin.z);
                                        else direction = new Vector3d(-1000, origin.y, origin.z);
                                    }
                                    else
                                    {
                                        if (index <= 24) direction = new Vector3d(-1000, origin.y, origin.z);
                                        else direction = new Vector3d(1000, origin.y, origin.z);
                                    }
                                }
                            }
                            else
                            {
                                // With non-zero xl_pos the offset is along x toward its sign, and
                                // the second vector runs along y with the reversed signs.
                                if (xl_pos > 0)
                                {
                                    origin = new Vector3d(box.Center.x + box.Depth / 4, box.Center.y, box.Center.z);
                                    if (zl_pos > 0)
                                    {
                                        if (index <= 24) direction = new Vector3d(origin.x, -1000, origin.z);
                                        else direction = new Vector3d(origin.x, 1000, origin.z);
                                    }
                                    else
                                    {
                                        if (index <= 24) direction = new Vector3d(origin.x, 1000, origin.z);
                                        else direction = new Vector3d(origin.x, -1000, origin.z);
                                    }
                                }
                                else
                                {
                                    origin = new Vector3d(box.Center.x - box.Depth / 4, box.Center.y, box.Center.z);
                                    if (zl_pos > 0)
                                    {
                                        if (index <= 24) direction = new Vector3d(origin.x, 1000, origin.z);
                                        else direction = new Vector3d(origin.x, -1000, origin.z);
                                    }
                                    else
                                    {
                                        if (index <= 24) direction = new Vector3d(origin.x, -1000, origin.z);
                                        else direction = new Vector3d(origin.x, 1000, origin.z);
                                    }
                                }
                            }
                        }
                        break;
                }
                // Every branch above assigns both origin and direction. The int that
                // NearVertexRayIntersections computes on the tooth's model is what the method
                // returns.
                toothStateIndex = MeshUtil.NearVertexRayIntersections(this.GetTooth(index).Model, origin, direction);
            }
            return toothStateIndex;
        }

        #endregion
    }
}
