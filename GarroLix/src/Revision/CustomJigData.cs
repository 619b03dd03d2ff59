/*
 * Pairs a slot name with a transform whose type is checked only at run time.
 * OriginalTransformMatrix parses that transform into a Matrix4f anew on each read.
 */
using g3;
using Newtonsoft.Json;
using System;
using System.Globalization;

namespace GarroLix.Revision
{
    public class CustomJigData
    {
        public string Slot { get; set; }
        public dynamic OriginalTransform { get; set; }

        /// <summary>
        /// Expects a string of at least 16 comma-separated numbers, parsed with the invariant
        /// culture; a non-string value fails at the cast.
        /// </summary>
        [JsonIgnore]
        public Matrix4f OriginalTransformMatrix
        {
            get
            {
                // Nothing here is caught, unlike the ToMatrix4f extension. A null transform throws
                // at Split, fewer than 16 parts throw IndexOutOfRangeException, and a non-number
                // throws FormatException, all reaching the caller.
                var stringSplit = (string)OriginalTransform;
                var transArr = stringSplit.Split(',');
                var ci = CultureInfo.InvariantCulture;
                return new Matrix4f(float.Parse(transArr[0], ci), float.Parse(transArr[1], ci), float.Parse(transArr[2], ci), float.Parse(transArr[3], ci),
                                    float.Parse(transArr[4], ci), float.Parse(transArr[5], ci), float.Parse(transArr[6], ci), float.Parse(transArr[7], ci),
                                    float.Parse(transArr[8], ci), float.Parse(transArr[9], ci), float.Parse(transArr[10], ci), float.Parse(transArr[11], ci),
                                    float.Parse(transArr[12], ci), float.Parse(transArr[13], ci), float.Parse(transArr[14], ci), float.Parse(transArr[15], ci));
            }
        }
    }
}
