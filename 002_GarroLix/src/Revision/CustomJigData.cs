using g3;
using Newtonsoft.Json;
using System;

namespace GarroLix.Revision
{
    /// <summary>
    /// Jig slot with its transform kept as a dynamic value so it round-trips through JSON
    /// unchanged.
    /// </summary>
    public class CustomJigData
    {
        public string Slot { get; set; }
        public dynamic OriginalTransform { get; set; }

        /// <summary>
        /// Expects a string of at least 16 comma-separated numbers, parsed with the current
        /// culture; a non-string value fails at the cast.
        /// </summary>
        [JsonIgnore]
        public Matrix4f OriginalTransformMatrix
        {
            get
            {
                var stringSplit = (string)OriginalTransform;
                var transArr = stringSplit.Split(',');
                return new Matrix4f(float.Parse(transArr[0]), float.Parse(transArr[1]), float.Parse(transArr[2]), float.Parse(transArr[3]),
                                    float.Parse(transArr[4]), float.Parse(transArr[5]), float.Parse(transArr[6]), float.Parse(transArr[7]),
                                    float.Parse(transArr[8]), float.Parse(transArr[9]), float.Parse(transArr[10]), float.Parse(transArr[11]),
                                    float.Parse(transArr[12]), float.Parse(transArr[13]), float.Parse(transArr[14]), float.Parse(transArr[15]));
            }
        }
    }
}
