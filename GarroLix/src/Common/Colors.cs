/*
 * Holds a palette of named colors as g3 Vector3f values, with one public static field per name.
 * Each field stores red, green and blue in that order, as floats from 0 to 1. Each component is a
 * byte level divided by 255, so 1.0f is full intensity and 0f is none. There is no alpha channel.
 * The fields are not readonly, so assigning to one replaces that color for every later reader in
 * the process. Several names share identical components, such as Aqua and Cyan, or Magenta and
 * Fuschia.
 */
using g3;

namespace GarroLix.Common
{
    /// <summary>
    /// Declares only static fields and no instance members, so callers read colors directly as
    /// Colors.Red and never need an instance. The static initializers run in the order written,
    /// before the first read of any field.
    /// </summary>
    public class Colors
    {
        /// <summary>
        /// The fields alternate between two alphabetical runs, one starting at A and one starting
        /// at L. So a field's neighbour in the file is usually not its alphabetical neighbour.
        /// Search by name rather than by position when adding or changing a color.
        /// </summary>
        public static Vector3f AliceBlue = new Vector3f(0.94117647f, 0.97254902f, 1.0f);
        /// <summary>
        /// Components that are not exactly 0 or 1 are rounded float quotients of a byte level. For
        /// example, 0.627451f is 160/255 and 0.47843137f is 122/255. Multiplying by 255 and
        /// rounding recovers the byte.
        /// </summary>
        public static Vector3f LightSalmon = new Vector3f(1.0f, 0.627451f, 0.47843137f);
        public static Vector3f AntiqueWhite = new Vector3f(0.98039216f, 0.92156863f, 0.84313726f);
        public static Vector3f LightSeaGreen = new Vector3f(0.1254902f, 0.69803923f, 0.6666667f);
        /// <summary>
        /// Where a byte level is 0 or 255, the code writes exact 0f and 1f instead of a quotient.
        /// Aqua is therefore no green-blue blend: it is exactly full green plus full blue with no
        /// red.
        /// </summary>
        public static Vector3f Aqua = new Vector3f(0f, 1f, 1f);
        public static Vector3f LightSkyBlue = new Vector3f(0.5294118f, 0.80784315f, 0.98039216f);
        public static Vector3f Aquamarine = new Vector3f(0.49803922f, 1f, 0.83137256f);
        public static Vector3f LightSlateGray = new Vector3f(0.46666667f, 0.53333336f, 0.6f);
        public static Vector3f Azure = new Vector3f(0.94117647f, 1f, 1f);
        public static Vector3f LightSteelBlue = new Vector3f(0.6901961f, 0.76862746f, 0.87058824f);
        public static Vector3f Beige = new Vector3f(0.9607843f, 0.9607843f, 0.8627451f);
        public static Vector3f LightYellow = new Vector3f(1.0f, 1.0f, 0.8784314f);
        public static Vector3f Bisque = new Vector3f(1.0f, 0.89411765f, 0.76862746f);
        public static Vector3f Lime = new Vector3f(0.0f, 1.0f, 0.0f);
        /// <summary>
        /// All three components are zero, so scaling any color by Black gives zero and adding Black
        /// to any color changes nothing.
        /// </summary>
        public static Vector3f Black = new Vector3f(0f, 0f, 0f);
        public static Vector3f LimeGreen = new Vector3f(0.19607843f, 0.8039216f, 0.19607843f);
        public static Vector3f BlanchedAlmond = new Vector3f(1.0f, 1.0f, 0.8039216f);
        public static Vector3f Linen = new Vector3f(0.98039216f, 0.94117647f, 0.9019608f);
        public static Vector3f Blue = new Vector3f(0.0f, 0.0f, 1.0f);
        /// <summary>
        /// Full red and full blue with no green. Fuschia below holds the same three values.
        /// </summary>
        public static Vector3f Magenta = new Vector3f(1.0f, 0.0f, 1.0f);
        public static Vector3f BlueViolet = new Vector3f(0.5411765f, 0.16862746f, 0.8862745f);
        /// <summary>
        /// 0.5019608f is 128/255, which lands just above one half. Multiplying by 255 gives 128.0,
        /// so converting back to bytes returns 128 and not 127.
        /// </summary>
        public static Vector3f Maroon = new Vector3f(0.5019608f, 0.0f, 0.0f);
        public static Vector3f Brown = new Vector3f(0.64705884f, 0.16470589f, 0.16470589f);
        public static Vector3f MediumAquamarine = new Vector3f(0.4f, 0.8039216f, 0.6666667f);
        public static Vector3f BurlyWood = new Vector3f(0.87058824f, 0.72156864f, 0.5294118f);
        public static Vector3f MediumBlue = new Vector3f(0.0f, 0.0f, 0.8039216f);
        public static Vector3f CadetBlue = new Vector3f(0.37254903f, 0.61960787f, 0.627451f);
        public static Vector3f MediumOrchid = new Vector3f(0.7294118f, 0.33333334f, 0.827451f);
        public static Vector3f Chartreuse = new Vector3f(0.49803922f, 1.0f, 0.0f);
        public static Vector3f MediumPurple = new Vector3f(0.5764706f, 0.4392157f, 0.85882354f);
        public static Vector3f Chocolate = new Vector3f(0.8235294f, 0.4117647f, 0.11764706f);
        public static Vector3f MediumSeaGreen = new Vector3f(0.23529412f, 0.7019608f, 0.44313726f);
        public static Vector3f Coral = new Vector3f(1.0f, 0.49803922f, 0.3137255f);
        public static Vector3f MediumSlateBlue = new Vector3f(0.48235294f, 0.40784314f, 0.93333334f);
        public static Vector3f CornflowerBlue = new Vector3f(0.39215687f, 0.58431375f, 0.92941177f);
        public static Vector3f MediumSpringGreen = new Vector3f(0.0f, 0.98039216f, 0.6039216f);
        public static Vector3f Cornsilk = new Vector3f(1.0f, 0.972549f, 0.8627451f);
        public static Vector3f MediumTurquoise = new Vector3f(0.28235295f, 0.81960785f, 0.8f);
        public static Vector3f Crimson = new Vector3f(0.8627451f, 0.078431375f, 0.23529412f);
        public static Vector3f MediumVioletRed = new Vector3f(0.78039217f, 0.08235294f, 0.4392157f);
        /// <summary>
        /// Holds the same components as Aqua. Vector3f equality compares components, so Cyan and
        /// Aqua compare equal and cannot be told apart by value.
        /// </summary>
        public static Vector3f Cyan = new Vector3f(0.0f, 1.0f, 1.0f);
        public static Vector3f MidnightBlue = new Vector3f(0.09803922f, 0.09803922f, 0.4392157f);
        /// <summary>
        /// 0.54509807f is 139/255. The same level appears in DarkCyan, DarkMagena, DarkRed,
        /// DarkSlateBlue, ForestGreen, SaddleBrown and SeaGreen.
        /// </summary>
        public static Vector3f DarkBlue = new Vector3f(0.0f, 0.0f, 0.54509807f);
        public static Vector3f MintCream = new Vector3f(0.9607843f, 1f, 0.98039216f);
        public static Vector3f DarkCyan = new Vector3f(0.0f, 0.54509807f, 0.54509807f);
        public static Vector3f MistyRose = new Vector3f(1.0f, 0.89411765f, 0.88235295f);
        public static Vector3f DarkGoldenrod = new Vector3f(0.72156864f, 0.5254902f, 0.043137256f);
        public static Vector3f Moccasin = new Vector3f(1.0f, 0.89411765f, 0.70980394f);
        public static Vector3f DarkGray = new Vector3f(0.6627451f, 0.6627451f, 0.6627451f);
        public static Vector3f NavajoWhite = new Vector3f(1.0f, 0.87058824f, 0.6784314f);
        public static Vector3f DarkGreen = new Vector3f(0.0f, 0.39215687f, 0.0f);
        public static Vector3f Navy = new Vector3f(0.0f, 0.0f, 0.5019608f);
        public static Vector3f DarkKhaki = new Vector3f(0.7411765f, 0.7176471f, 0.41960785f);
        public static Vector3f OldLace = new Vector3f(0.99215686f, 0.9607843f, 0.9019608f);
        /// <summary>
        /// Referenced by code under the name DarkMagena. Its red and blue are both 139/255 with no
        /// green.
        /// </summary>
        public static Vector3f DarkMagena = new Vector3f(0.54509807f, 0.0f, 0.54509807f);
        public static Vector3f Olive = new Vector3f(0.5019608f, 0.5019608f, 0.0f);
        public static Vector3f DarkOliveGreen = new Vector3f(0.33333334f, 0.41960785f, 0.18431373f);
        public static Vector3f OliveDrab = new Vector3f(0.41960785f, 0.5568628f, 0.1764706f);
        public static Vector3f DarkOrange = new Vector3f(1.0f, 0.54901963f, 0.0f);
        public static Vector3f Orange = new Vector3f(1.0f, 0.64705884f, 0.0f);
        public static Vector3f DarkOrchid = new Vector3f(0.6f, 0.19607843f, 0.8f);
        public static Vector3f OrangeRed = new Vector3f(1.0f, 0.27058825f, 0.0f);
        public static Vector3f DarkRed = new Vector3f(0.54509807f, 0.0f, 0.0f);
        public static Vector3f Orchid = new Vector3f(0.85490197f, 0.4392157f, 0.8392157f);
        public static Vector3f DarkSalmon = new Vector3f(0.9137255f, 0.5882353f, 0.47843137f);
        public static Vector3f PaleGoldenrod = new Vector3f(0.93333334f, 0.9098039f, 0.6666667f);
        public static Vector3f DarkSeaGreen = new Vector3f(0.56078434f, 0.7372549f, 0.56078434f);
        public static Vector3f PaleGreen = new Vector3f(0.59607846f, 0.9843137f, 0.59607846f);
        public static Vector3f DarkSlateBlue = new Vector3f(0.28235295f, 0.23921569f, 0.54509807f);
        public static Vector3f PaleTurquoise = new Vector3f(0.6862745f, 0.93333334f, 0.93333334f);
        public static Vector3f DarkSlateGray = new Vector3f(0.15686275f, 0.30980393f, 0.30980393f);
        public static Vector3f PaleVioletRed = new Vector3f(0.85882354f, 0.4392157f, 0.5764706f);
        public static Vector3f DarkTurquoise = new Vector3f(0.0f, 0.80784315f, 0.81960785f);
        public static Vector3f PapayaWhip = new Vector3f(1.0f, 0.9372549f, 0.8352941f);
        public static Vector3f DarkViolet = new Vector3f(0.5803922f, 0.0f, 0.827451f);
        public static Vector3f PeachPuff = new Vector3f(1.0f, 0.85490197f, 0.60784316f);
        public static Vector3f DeepPink = new Vector3f(1.0f, 0.078431375f, 0.5764706f);
        public static Vector3f Peru = new Vector3f(0.8039216f, 0.52156866f, 0.24705882f);
        public static Vector3f DeepSkyBlue = new Vector3f(0.0f, 0.7490196f, 1.0f);
        public static Vector3f Pink = new Vector3f(1.0f, 0.7529412f, 0.79607844f);
        /// <summary>
        /// Equal components make a neutral gray, here 105/255 on each channel. The other grays
        /// (DarkGray, Gray, Silver, LightGray, Gainsboro, WhiteSmoke) follow the same pattern with
        /// different levels.
        /// </summary>
        public static Vector3f DimGray = new Vector3f(0.4117647f, 0.4117647f, 0.4117647f);
        public static Vector3f Plum = new Vector3f(0.8666667f, 0.627451f, 0.8666667f);
        public static Vector3f DodgerBlue = new Vector3f(0.11764706f, 0.5647059f, 1.0f);
        public static Vector3f PowderBlue = new Vector3f(0.6901961f, 0.8784314f, 0.9019608f);
        public static Vector3f Firebrick = new Vector3f(0.69803923f, 0.13333334f, 0.13333334f);
        public static Vector3f Purple = new Vector3f(0.5019608f, 0f, 0.5019608f);
        public static Vector3f FloralWhite = new Vector3f(1.0f, 0.98039216f, 0.9411765f);
        public static Vector3f Red = new Vector3f(1.0f, 0.0f, 0.0f);
        public static Vector3f ForestGreen = new Vector3f(0.13333334f, 0.54509807f, 0.13333334f);
        public static Vector3f RosyBrown = new Vector3f(0.7372549f, 0.56078434f, 0.56078434f);
        /// <summary>
        /// Same components as Magenta above, so the two compare equal.
        /// </summary>
        public static Vector3f Fuschia = new Vector3f(1.0f, 0.0f, 1.0f);
        public static Vector3f RoyalBlue = new Vector3f(0.25490198f, 0.4117647f, 0.88235295f);
        public static Vector3f Gainsboro = new Vector3f(0.8627451f, 0.8627451f, 0.8627451f);
        public static Vector3f SaddleBrown = new Vector3f(0.54509807f, 0.27058825f, 0.07450981f);
        public static Vector3f GhostWhite = new Vector3f(0.972549f, 0.972549f, 1.0f);
        public static Vector3f Salmon = new Vector3f(0.98039216f, 0.5019608f, 0.44705883f);
        public static Vector3f Gold = new Vector3f(1.0f, 0.84313726f, 0.0f);
        public static Vector3f SandyBrown = new Vector3f(0.95686275f, 0.6431373f, 0.3764706f);
        public static Vector3f Goldenrod = new Vector3f(0.85490197f, 0.64705884f, 0.1254902f);
        public static Vector3f SeaGreen = new Vector3f(0.18039216f, 0.54509807f, 0.34117648f);
        /// <summary>
        /// Each channel is 128/255. DarkGray is 169/255, which is brighter than this. Sorting the
        /// grays by name therefore does not sort them by brightness.
        /// </summary>
        public static Vector3f Gray = new Vector3f(0.5019608f, 0.5019608f, 0.5019608f);
        public static Vector3f Seashell = new Vector3f(1.0f, 0.9607843f, 0.93333334f);
        public static Vector3f Green = new Vector3f(0.0f, 0.5019608f, 0.0f);
        public static Vector3f Sienna = new Vector3f(0.627451f, 0.32156864f, 0.1764706f);
        public static Vector3f GreenYellow = new Vector3f(0.6784314f, 1.0f, 0.18431373f);
        /// <summary>
        /// 0.7529412f is 192/255 on every channel. It sits between Gray at 128/255 and LightGray at
        /// 211/255.
        /// </summary>
        public static Vector3f Silver = new Vector3f(0.7529412f, 0.7529412f, 0.7529412f);
        public static Vector3f Honeydew = new Vector3f(0.9411765f, 1f, 0.9411765f);
        public static Vector3f SkyBlue = new Vector3f(0.5294118f, 0.80784315f, 0.92156863f);
        public static Vector3f HotPink = new Vector3f(1.0f, 0.4117647f, 0.7058824f);
        public static Vector3f SlateBlue = new Vector3f(0.41568628f, 0.3529412f, 0.8039216f);
        public static Vector3f IndianRed = new Vector3f(0.8039216f, 0.36078432f, 0.36078432f);
        public static Vector3f SlateGray = new Vector3f(0.4392157f, 0.5019608f, 0.5647059f);
        public static Vector3f Indigo = new Vector3f(0.29411766f, 0.0f, 0.50980395f);
        public static Vector3f Snow = new Vector3f(1.0f, 0.98039216f, 0.98039216f);
        /// <summary>
        /// Red is full while green and blue are both 240/255 (0.9411765f). The color is a
        /// near-white with a slight red cast.
        /// </summary>
        public static Vector3f Ivory = new Vector3f(1.0f, 0.9411765f, 0.9411765f);
        public static Vector3f SpringGreen = new Vector3f(0.0f, 1f, 0.49803922f);
        public static Vector3f Khaki = new Vector3f(0.9411765f, 0.9019608f, 0.54901963f);
        public static Vector3f SteelBlue = new Vector3f(0.27450982f, 0.50980395f, 0.7058824f);
        public static Vector3f Lavender = new Vector3f(0.9019608f, 0.9019608f, 0.98039216f);
        public static Vector3f Tan = new Vector3f(0.8235294f, 0.7058824f, 0.54901963f);
        public static Vector3f LavenderBlush = new Vector3f(1.0f, 0.9411765f, 0.9607843f);
        public static Vector3f Teal = new Vector3f(0.0f, 0.5019608f, 0.5019608f);
        public static Vector3f LawnGreen = new Vector3f(0.4862745f, 0.9882353f, 0.0f);
        public static Vector3f Thistle = new Vector3f(0.84705883f, 0.7490196f, 0.84705883f);
        public static Vector3f LemonChiffon = new Vector3f(1.0f, 0.98039216f, 0.8039216f);
        /// <summary>
        /// 0.99215686f is 253/255, so Tomato's red is two byte levels below full and not 1.0f.
        /// </summary>
        public static Vector3f Tomato = new Vector3f(0.99215686f, 0.3882353f, 0.2784314f);
        public static Vector3f LightBlue = new Vector3f(0.6784314f, 0.84705883f, 0.9019608f);
        public static Vector3f Turquoise = new Vector3f(0.2509804f, 0.8784314f, 0.8156863f);
        public static Vector3f LightCoral = new Vector3f(0.9411765f, 0.5019608f, 0.5019608f);
        public static Vector3f Violet = new Vector3f(0.93333334f, 0.50980395f, 0.93333334f);
        public static Vector3f LightCyan = new Vector3f(0.8784314f, 1f, 1f);
        public static Vector3f Wheat = new Vector3f(0.9607843f, 0.87058824f, 0.7019608f);
        public static Vector3f LightGoldenrodYellow = new Vector3f(0.98039216f, 0.98039216f, 0.8235294f);
        /// <summary>
        /// All components are at full intensity. Multiplying another color by White leaves it
        /// unchanged.
        /// </summary>
        public static Vector3f White = new Vector3f(1f, 1f, 1f);
        public static Vector3f LightGreen = new Vector3f(0.5647059f, 0.93333334f, 0.5647059f);
        /// <summary>
        /// 0.9607843f is 245/255 on every channel, ten byte levels below White.
        /// </summary>
        public static Vector3f WhiteSmoke = new Vector3f(0.9607843f, 0.9607843f, 0.9607843f);
        public static Vector3f LightGray = new Vector3f(0.827451f, 0.827451f, 0.827451f);
        /// <summary>
        /// Full red and green with zero blue, which gives pure yellow in an additive RGB model.
        /// </summary>
        public static Vector3f Yellow = new Vector3f(1.0f, 1.0f, 0f);
        public static Vector3f LightPink = new Vector3f(1.0f, 0.7137255f, 0.75686276f);
        /// <summary>
        /// The last field in the table. 0.6039216f is 154/255, 0.8039216f is 205/255 and
        /// 0.19607843f is 50/255.
        /// </summary>
        public static Vector3f YellowGreen = new Vector3f(0.6039216f, 0.8039216f, 0.19607843f);
    }
}
