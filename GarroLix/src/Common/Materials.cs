/*
 * Supplies a catalogue of ready-made Material instances for shading. Most are built from private
 * ten-float arrays laid out as ambient RGB in slots 0 to 2, diffuse RGB in 3 to 5, specular RGB in
 * 6 to 8 and shininess in slot 9. Tooth, Gum and White are written as literals instead. Each
 * material is a public static field holding one mutable object, so a change made through any
 * reference is seen by every other user of that field.
 */
using g3;
using gs;
using TorviLio.Math;

namespace GarroLix.Common
{
    public class Materials
    {
        /// <summary>
        /// Gem group. Every array here and below must keep exactly ten entries, since each Material
        /// initializer reads indices 0 through 9; a shorter array would throw
        /// IndexOutOfRangeException while the class is first initialized, making every member of
        /// Materials unusable.
        /// </summary>
        private static readonly
        float[] emerald = { 0.0215f, 0.1745f, 0.0215f, 0.07568f, 0.61424f, 0.07568f, 0.633f, 0.727811f, 0.633f, 0.6f };
        private static readonly
        float[] jade = { 0.135f, 0.2225f, 0.1575f, 0.54f, 0.89f, 0.63f, 0.316228f, 0.316228f, 0.316228f, 0.1f };
        private static readonly
        float[] obsidian = { 0.05375f, 0.05f, 0.06625f, 0.18275f, 0.17f, 0.22525f, 0.332741f, 0.328634f, 0.346435f, 0.3f };
        private static readonly
        float[] pearl = { 0.25f, 0.20725f, 0.20725f, 1f, 0.829f, 0.829f, 0.296648f, 0.296648f, 0.296648f, 0.088f };
        private static readonly
        float[] ruby = { 0.1745f, 0.01175f, 0.01175f, 0.61424f, 0.04136f, 0.04136f, 0.727811f, 0.626959f, 0.626959f, 0.6f };
        private static readonly
        float[] turquoise = { 0.1f, 0.18725f, 0.1745f, 0.396f, 0.74151f, 0.69102f, 0.297254f, 0.30829f, 0.306678f, 0.1f };

        /// <summary>
        /// Metal group. chrome and silver repeat one value across all three channels of every
        /// triple, giving neutral greys, while brass, bronze, copper and gold vary by channel.
        /// </summary>
        private static readonly
        float[] brass = { 0.329412f, 0.223529f, 0.027451f, 0.780392f, 0.568627f, 0.113725f, 0.992157f, 0.941176f, 0.807843f, 0.21794872f };
        private static readonly
        float[] bronze = { 0.2125f, 0.1275f, 0.054f, 0.714f, 0.4284f, 0.18144f, 0.393548f, 0.271906f, 0.166721f, 0.2f };
        private static readonly
        float[] chrome = { 0.25f, 0.25f, 0.25f, 0.4f, 0.4f, 0.4f, 0.774597f, 0.774597f, 0.774597f, 0.6f };
        private static readonly
        float[] copper = { 0.19125f, 0.0735f, 0.0225f, 0.7038f, 0.27048f, 0.0828f, 0.256777f, 0.137622f, 0.086014f, 0.1f };
        private static readonly
        float[] gold = { 0.24725f, 0.1995f, 0.0745f, 0.75164f, 0.60648f, 0.22648f, 0.628281f, 0.555802f, 0.366065f, 0.4f };
        private static readonly
        float[] silver = { 0.19225f, 0.19225f, 0.19225f, 0.50754f, 0.50754f, 0.50754f, 0.508273f, 0.508273f, 0.508273f, 0.4f };

        /// <summary>
        /// Plastic group, all with shininess 0.25. Apart from cyanplastic, whose ambient is (0,
        /// 0.1, 0.06), each plastic gets an Ambient vector of (0, 0, 0).
        /// </summary>
        private static readonly
        float[] blackplastic = { 0f, 0f, 0f, 0.01f, 0.01f, 0.01f, 0.5f, 0.5f, 0.5f, 0.25f };
        private static readonly
        float[] cyanplastic = { 0f, 0.1f, 0.06f, 0f, 0.5098039f, 0.5098039f, 0.50196075f, 0.50196075f, 0.50196075f, 0.25f };
        private static readonly
        float[] greenplastic = { 0f, 0f, 0f, 0.1f, 0.35f, 0.1f, 0.45f, 0.55f, 0.45f, 0.25f };
        private static readonly
        float[] redplastic = { 0f, 0f, 0f, 0.5f, 0f, 0f, 0.7f, 0.6f, 0.6f, 0.25f };
        private static readonly
        float[] whiteplastic = { 0f, 0f, 0f, 0.55f, 0.55f, 0.55f, 0.7f, 0.7f, 0.7f, 0.25f };
        private static readonly
        float[] yellowplastic = { 0f, 0f, 0f, 0.5f, 0.5f, 0f, 0.6f, 0.6f, 0.5f, 0.25f };

        /// <summary>
        /// Rubber group, all with shininess 0.078125 in slot 9 and every ambient channel at or
        /// below 0.05; whiterubber, for instance, yields Ambient (0.05, 0.05, 0.05).
        /// </summary>
        private static readonly
        float[] blackrubber = { 0.02f, 0.02f, 0.02f, 0.01f, 0.01f, 0.01f, 0.4f, 0.4f, 0.4f, 0.078125f };
        private static readonly
        float[] cyanrubber = { 0f, 0.05f, 0.05f, 0.4f, 0.5f, 0.5f, 0.04f, 0.7f, 0.7f, 0.078125f };
        private static readonly
        float[] greenrubber = { 0f, 0.05f, 0f, 0.4f, 0.5f, 0.4f, 0.04f, 0.7f, 0.04f, 0.078125f };
        private static readonly
        float[] redrubber = { 0.05f, 0f, 0f, 0.5f, 0.4f, 0.4f, 0.7f, 0.04f, 0.04f, 0.078125f };
        private static readonly
        float[] whiterubber = { 0.05f, 0.05f, 0.05f, 0.5f, 0.5f, 0.5f, 0.7f, 0.7f, 0.7f, 0.078125f };
        private static readonly
        float[] yellowrubber = { 0.05f, 0.05f, 0f, 0.5f, 0.5f, 0.4f, 0.7f, 0.7f, 0.04f, 0.078125f };



        // here is our main material for teeth
        public static Material Tooth = new Material
        {
             // Pearl
            Ambient = new Vector3f { x = 0.25f, y = 0.20725f, z = 0.20725f },
            Diffuse = new Vector3f { x = 1, y = 0.829f, z = 0.829f },
            Specular = new Vector3f { x = 0.296648f, y = 0.296648f, z = 0.296648f },
            Shininess = 0.088f
        };

        /// <summary>
        /// Its three colour triples equal redrubber slots 0 to 8, written as literals; it is a
        /// separate object from RedRubber, so assigning to one leaves the other unchanged.
        /// </summary>
        public static Material Gum = new Material
        {
            // Red Rubber
            Ambient = new Vector3f { x = 0.05f, y = 0f, z = 0f },
            Diffuse = new Vector3f { x = 0.5f, y = 0.4f, z = 0.4f },
            Specular = new Vector3f { x = 0.7f, y = 0.04f, z = 0.04f },
            Shininess = 0.78125f
        };


		/// <summary>
		/// Static field initializers run in the order written, so this and each later array-based
		/// material must stay below its array; placed above it, the initializer would index a
		/// still-null array and class initialization would fail. Tracing it: Ambient is (0.0215,
		/// 0.1745, 0.0215) from emerald[0..2], and Shininess is emerald[9], 0.6.
		/// </summary>
		public static Material Emerald = new Material
		{
			Ambient = new Vector3f { x = emerald[0], y = emerald[1], z = emerald[2] },
			Diffuse = new Vector3f { x = emerald[3], y = emerald[4], z = emerald[5] },
			Specular = new Vector3f { x = emerald[6], y = emerald[7], z = emerald[8] },
			Shininess = emerald[9]
		};




		/// <summary>
		/// Differs from Lights.White: here every channel, ambient included, is 1 with Shininess
		/// 0.2, whereas Lights.White has ambient 0.2 and Shininess 1.
		/// </summary>
		public static Material White = new Material
		{
			Ambient = new Vector3f { x = 1f, y = 1f, z = 1f },
			Diffuse = new Vector3f { x = 1f, y = 1f, z = 1f },
			Specular = new Vector3f { x = 1f, y = 1f, z = 1f },
			Shininess = 0.2f
		};

		/// <summary>
		/// Reads jade[3..5] for Diffuse, giving (0.54, 0.89, 0.63), and jade[9] for Shininess, 0.1.
		/// </summary>
		public static Material Jade = new Material
		{
			Ambient = new Vector3f { x = jade[0], y = jade[1], z = jade[2] },
			Diffuse = new Vector3f { x = jade[3], y = jade[4], z = jade[5] },
			Specular = new Vector3f { x = jade[6], y = jade[7], z = jade[8] },
			Shininess = jade[9]
		};


		/// <summary>
		/// Ambient comes out as (0.05375, 0.05, 0.06625) and Shininess as 0.3.
		/// </summary>
		public static Material Obsidian = new Material
		{
			Ambient = new Vector3f { x = obsidian[0], y = obsidian[1], z = obsidian[2] },
			Diffuse = new Vector3f { x = obsidian[3], y = obsidian[4], z = obsidian[5] },
			Specular = new Vector3f { x = obsidian[6], y = obsidian[7], z = obsidian[8] },
			Shininess = obsidian[9]
		};


		/// <summary>
		/// Tooth holds these same ten numbers as literals but is its own object, so changes to
		/// Pearl do not reach Tooth, and the reverse.
		/// </summary>
		public static Material Pearl = new Material
		{
			Ambient = new Vector3f { x = pearl[0], y = pearl[1], z = pearl[2] },
			Diffuse = new Vector3f { x = pearl[3], y = pearl[4], z = pearl[5] },
			Specular = new Vector3f { x = pearl[6], y = pearl[7], z = pearl[8] },
			Shininess = pearl[9]
		};


		/// <summary>
		/// Diffuse is (0.61424, 0.04136, 0.04136) from ruby[3..5]; Shininess is 0.6, the same as
		/// Emerald.
		/// </summary>
		public static Material Ruby = new Material
		{
			Ambient = new Vector3f { x = ruby[0], y = ruby[1], z = ruby[2] },
			Diffuse = new Vector3f { x = ruby[3], y = ruby[4], z = ruby[5] },
			Specular = new Vector3f { x = ruby[6], y = ruby[7], z = ruby[8] },
			Shininess = ruby[9]
		};


		/// <summary>
		/// Specular is (0.297254, 0.30829, 0.306678) from turquoise[6..8].
		/// </summary>
		public static Material Turquoise = new Material
		{
			Ambient = new Vector3f { x = turquoise[0], y = turquoise[1], z = turquoise[2] },
			Diffuse = new Vector3f { x = turquoise[3], y = turquoise[4], z = turquoise[5] },
			Specular = new Vector3f { x = turquoise[6], y = turquoise[7], z = turquoise[8] },
			Shininess = turquoise[9]
		};


		/// <summary>
		/// Specular comes out as (0.992157, 0.941176, 0.807843) and Shininess as 0.21794872 from
		/// brass[9].
		/// </summary>
		public static Material Brass = new Material
		{
			Ambient = new Vector3f { x = brass[0], y = brass[1], z = brass[2] },
			Diffuse = new Vector3f { x = brass[3], y = brass[4], z = brass[5] },
			Specular = new Vector3f { x = brass[6], y = brass[7], z = brass[8] },
			Shininess = brass[9]
		};
		/// <summary>
		/// Ambient is (0.2125, 0.1275, 0.054) and Shininess is bronze[9], 0.2.
		/// </summary>
		public static Material Bronze = new Material
		{
			Ambient = new Vector3f { x = bronze[0], y = bronze[1], z = bronze[2] },
			Diffuse = new Vector3f { x = bronze[3], y = bronze[4], z = bronze[5] },
			Specular = new Vector3f { x = bronze[6], y = bronze[7], z = bronze[8] },
			Shininess = bronze[9]
		};
		/// <summary>
		/// Every triple is grey: Ambient 0.25, Diffuse 0.4 and Specular 0.774597 in each channel,
		/// with Shininess 0.6.
		/// </summary>
		public static Material Chrome = new Material
		{
			Ambient = new Vector3f { x = chrome[0], y = chrome[1], z = chrome[2] },
			Diffuse = new Vector3f { x = chrome[3], y = chrome[4], z = chrome[5] },
			Specular = new Vector3f { x = chrome[6], y = chrome[7], z = chrome[8] },
			Shininess = chrome[9]
		};
		/// <summary>
		/// Diffuse is (0.7038, 0.27048, 0.0828); Shininess is 0.1.
		/// </summary>
		public static Material Copper = new Material
		{
			Ambient = new Vector3f { x = copper[0], y = copper[1], z = copper[2] },
			Diffuse = new Vector3f { x = copper[3], y = copper[4], z = copper[5] },
			Specular = new Vector3f { x = copper[6], y = copper[7], z = copper[8] },
			Shininess = copper[9]
		};
		/// <summary>
		/// Specular is (0.628281, 0.555802, 0.366065) and Shininess 0.4, shared with Silver.
		/// </summary>
		public static Material Gold = new Material
		{
			Ambient = new Vector3f { x = gold[0], y = gold[1], z = gold[2] },
			Diffuse = new Vector3f { x = gold[3], y = gold[4], z = gold[5] },
			Specular = new Vector3f { x = gold[6], y = gold[7], z = gold[8] },
			Shininess = gold[9]
		};
		/// <summary>
		/// Each channel of Diffuse is 0.50754 and of Specular 0.508273.
		/// </summary>
		public static Material Silver = new Material
		{
			Ambient = new Vector3f { x = silver[0], y = silver[1], z = silver[2] },
			Diffuse = new Vector3f { x = silver[3], y = silver[4], z = silver[5] },
			Specular = new Vector3f { x = silver[6], y = silver[7], z = silver[8] },
			Shininess = silver[9]
		};
		/// <summary>
		/// Ambient is (0, 0, 0) and Diffuse only 0.01 per channel, so Specular, at 0.5 per channel,
		/// is its largest triple.
		/// </summary>
		public static Material BlackPlastic = new Material
		{
			Ambient = new Vector3f { x = blackplastic[0], y = blackplastic[1], z = blackplastic[2] },
			Diffuse = new Vector3f { x = blackplastic[3], y = blackplastic[4], z = blackplastic[5] },
			Specular = new Vector3f { x = blackplastic[6], y = blackplastic[7], z = blackplastic[8] },
			Shininess = blackplastic[9]
		};
		/// <summary>
		/// Only plastic with a non-zero Ambient, (0, 0.1, 0.06); its diffuse red channel is 0.
		/// </summary>
		public static Material CyanPlastic = new Material
		{
			Ambient = new Vector3f { x = cyanplastic[0], y = cyanplastic[1], z = cyanplastic[2] },
			Diffuse = new Vector3f { x = cyanplastic[3], y = cyanplastic[4], z = cyanplastic[5] },
			Specular = new Vector3f { x = cyanplastic[6], y = cyanplastic[7], z = cyanplastic[8] },
			Shininess = cyanplastic[9]
		};
		/// <summary>
		/// Diffuse is (0.1, 0.35, 0.1) and Specular (0.45, 0.55, 0.45).
		/// </summary>
		public static Material GreenPlastic = new Material
		{
			Ambient = new Vector3f { x = greenplastic[0], y = greenplastic[1], z = greenplastic[2] },
			Diffuse = new Vector3f { x = greenplastic[3], y = greenplastic[4], z = greenplastic[5] },
			Specular = new Vector3f { x = greenplastic[6], y = greenplastic[7], z = greenplastic[8] },
			Shininess = greenplastic[9]
		};
		/// <summary>
		/// Diffuse is (0.5, 0, 0), so its green and blue diffuse channels are zero.
		/// </summary>
		public static Material RedPlastic = new Material
		{
			Ambient = new Vector3f { x = redplastic[0], y = redplastic[1], z = redplastic[2] },
			Diffuse = new Vector3f { x = redplastic[3], y = redplastic[4], z = redplastic[5] },
			Specular = new Vector3f { x = redplastic[6], y = redplastic[7], z = redplastic[8] },
			Shininess = redplastic[9]
		};
		/// <summary>
		/// Diffuse 0.55 and Specular 0.7 in every channel.
		/// </summary>
		public static Material WhitePlastic = new Material
		{
			Ambient = new Vector3f { x = whiteplastic[0], y = whiteplastic[1], z = whiteplastic[2] },
			Diffuse = new Vector3f { x = whiteplastic[3], y = whiteplastic[4], z = whiteplastic[5] },
			Specular = new Vector3f { x = whiteplastic[6], y = whiteplastic[7], z = whiteplastic[8] },
			Shininess = whiteplastic[9]
		};
		/// <summary>
		/// Diffuse (0.5, 0.5, 0) with Specular (0.6, 0.6, 0.5).
		/// </summary>
		public static Material YellowPlastic = new Material
		{
			Ambient = new Vector3f { x = yellowplastic[0], y = yellowplastic[1], z = yellowplastic[2] },
			Diffuse = new Vector3f { x = yellowplastic[3], y = yellowplastic[4], z = yellowplastic[5] },
			Specular = new Vector3f { x = yellowplastic[6], y = yellowplastic[7], z = yellowplastic[8] },
			Shininess = yellowplastic[9]
		};
		/// <summary>
		/// Ambient of 0.02 per channel is above its Diffuse of 0.01 per channel.
		/// </summary>
		public static Material BlackRubber = new Material
		{
			Ambient = new Vector3f { x = blackrubber[0], y = blackrubber[1], z = blackrubber[2] },
			Diffuse = new Vector3f { x = blackrubber[3], y = blackrubber[4], z = blackrubber[5] },
			Specular = new Vector3f { x = blackrubber[6], y = blackrubber[7], z = blackrubber[8] },
			Shininess = blackrubber[9]
		};
		/// <summary>
		/// Specular is (0.04, 0.7, 0.7) from cyanrubber[6..8].
		/// </summary>
		public static Material CyanRubber = new Material
		{
			Ambient = new Vector3f { x = cyanrubber[0], y = cyanrubber[1], z = cyanrubber[2] },
			Diffuse = new Vector3f { x = cyanrubber[3], y = cyanrubber[4], z = cyanrubber[5] },
			Specular = new Vector3f { x = cyanrubber[6], y = cyanrubber[7], z = cyanrubber[8] },
			Shininess = cyanrubber[9]
		};
		/// <summary>
		/// Diffuse is (0.4, 0.5, 0.4) and Specular (0.04, 0.7, 0.04).
		/// </summary>
		public static Material GreenRubber = new Material
		{
			Ambient = new Vector3f { x = greenrubber[0], y = greenrubber[1], z = greenrubber[2] },
			Diffuse = new Vector3f { x = greenrubber[3], y = greenrubber[4], z = greenrubber[5] },
			Specular = new Vector3f { x = greenrubber[6], y = greenrubber[7], z = greenrubber[8] },
			Shininess = greenrubber[9]
		};
		/// <summary>
		/// Same colour triples as Gum; Shininess comes from redrubber[9], 0.078125.
		/// </summary>
		public static Material RedRubber = new Material
		{
			Ambient = new Vector3f { x = redrubber[0], y = redrubber[1], z = redrubber[2] },
			Diffuse = new Vector3f { x = redrubber[3], y = redrubber[4], z = redrubber[5] },
			Specular = new Vector3f { x = redrubber[6], y = redrubber[7], z = redrubber[8] },
			Shininess = redrubber[9]
		};
		/// <summary>
		/// Ambient 0.05, Diffuse 0.5 and Specular 0.7 in every channel.
		/// </summary>
		public static Material WhiteRubber = new Material
		{
			Ambient = new Vector3f { x = whiterubber[0], y = whiterubber[1], z = whiterubber[2] },
			Diffuse = new Vector3f { x = whiterubber[3], y = whiterubber[4], z = whiterubber[5] },
			Specular = new Vector3f { x = whiterubber[6], y = whiterubber[7], z = whiterubber[8] },
			Shininess = whiterubber[9]
		};
		/// <summary>
		/// Reached by callers as YelloRubber; its values come from yellowrubber, for example
		/// Specular (0.7, 0.7, 0.04).
		/// </summary>
		public static Material YelloRubber = new Material
		{
			Ambient = new Vector3f { x = yellowrubber[0], y = yellowrubber[1], z = yellowrubber[2] },
			Diffuse = new Vector3f { x = yellowrubber[3], y = yellowrubber[4], z = yellowrubber[5] },
			Specular = new Vector3f { x = yellowrubber[6], y = yellowrubber[7], z = yellowrubber[8] },
			Shininess = yellowrubber[9]
		};
	}
}
