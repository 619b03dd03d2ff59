/*
 * Turns a string into flat glyph outlines for later extrusion. The caller sets the text, family,
 * style and size through the properties or one of the OCR font loaders, then calls GenerateText.
 * GenerateText lays the string out in a GDI+ GraphicsPath and flattens its curves into straight
 * segments. It then cuts the point stream into closed loops, lets a g3 PlanarComplex group the
 * loops into regions with holes, and flips them so y grows upward. The family field is read at
 * generation time, so a loader must run before GenerateText to take effect.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using g3;
using System.IO;
using System.Drawing.Text;

namespace Text3D
{
    public class FontGenerator
    {
        Vector2d origin;
        string text;
        FontFamily family;
        FontStyle style;
        float size;

        /// <summary>
        /// 2d出力時の原点座標
        /// </summary>
        public Vector2d Origin
        {
            get
            {
                return origin;
            }

            set
            {
                origin = value;
            }
        }

        /// <summary>
        /// 生成する文字列
        /// </summary>
        public string Text
        {
            get
            {
                return text;
            }

            set
            {
                text = value;
            }
        }

        /// <summary>
        /// 書体ファミリ
        /// </summary>
        public FontFamily Family
        {
            get
            {
                return family;
            }

            set
            {
                family = value;
            }
        }

        /// <summary>
        /// 書体スタイル
        /// </summary>
        public FontStyle Style
        {
            get
            {
                return style;
            }

            set
            {
                style = value;
            }
        }

        /// <summary>
        /// フォントサイズ
        /// </summary>
        public float Size
        {
            get
            {
                return size;
            }

            set
            {
                size = value;
            }
        }

        // Fonts taken from a PrivateFontCollection are valid only while the collection lives.
        private System.Drawing.Text.PrivateFontCollection privateFonts;

        /// <summary>
        /// Defaults are Arial, regular, size 64, so only Text has to be set before generating.
        /// </summary>
        public FontGenerator()
        {
            this.family = new FontFamily("Arial");
            this.style = FontStyle.Regular;
            this.size = 64;
        }

        /// <summary>
        /// Loads the font file from a Font folder under the application base directory into a new
        /// private collection and picks the family from it. The name given to FontFamily has to
        /// match the family stored in the file. Each call replaces the previous collection.
        /// </summary>
        public void UseOCRBFontFamily()
        {
            string fontFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Font", "OcrB2.ttf");
            privateFonts = new System.Drawing.Text.PrivateFontCollection();
            privateFonts.AddFontFile(fontFileName);
            this.family = new FontFamily("OcrB", privateFonts);
        }

        /// <summary>
        /// Follows the same steps as the OCR-B loader with another file and family name; whichever
        /// loader ran last decides the family.
        /// </summary>
        public void UseOCRAExtendedRegularFontFamily()
        {
            string fontFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Font", "OCRAExtendedRegular.ttf");
            privateFonts = new System.Drawing.Text.PrivateFontCollection();
            privateFonts.AddFontFile(fontFileName);
            this.family = new FontFamily("OCR A Extended", privateFonts);
        }

        /// <summary>
        /// 2D 輪郭リストの取得
        /// </summary>
        /// <returns></returns>
        public List<GeneralPolygon2d> GenerateText()
        {
            // Uses the stored text, style and size; the family is taken from the field inside
            // GetPolygons.
            return GetPolygons(this.text, this.family.Name, this.style, this.size);
        }

        /// <summary>
        /// 2D 輪郭リストの取得
        /// </summary>
        /// <param name="characters"></param>
        /// <returns></returns>
        public List<GeneralPolygon2d> GenerateText(string characters)
        {
            // Lets one generator render other strings with the same font settings without changing
            // Text.
            return GetPolygons(characters, this.family.Name, this.style, this.size);
        }

        /// <summary>
        /// 2D 輪郭リストの取得
        /// </summary>
        /// <param name="s"></param>
        /// <param name="fontName"></param>
        /// <param name="style"></param>
        /// <param name="emSize"></param>
        /// <param name="o"></param>
        /// <returns></returns>
        private List<GeneralPolygon2d> GetPolygons(string s, string fontName = "Consolas", FontStyle style = FontStyle.Regular, float emSize =64, Point o = new Point())
        {
            GraphicsPath gp = new GraphicsPath();
            // フォント
            string strString = s;
            Point strOrg = new Point(o.X, o.Y); // 原点
            StringFormat sf = new StringFormat(); // 原点の指定

            // AddString places the layout's top-left at strOrg in GDI+ coordinates, where y grows
            // downward; the style is cast to int because this overload takes the style as an int.
            gp.AddString(strString, this.family, (int)style, emSize, strOrg, sf);

            // 輪郭点を取得する
            gp.Flatten();

            // A loop reaches the complex only when its subpath is closed; open subpaths are
            // dropped.
            PlanarComplex complex = new PlanarComplex();
            Polygon2d loop = new Polygon2d();

            for (int i = 0; i < gp.PathPoints.Length; i++)
            {
                PointF p = gp.PathPoints[i];
                var p2 = new Vector2d(p.X, p.Y);

                // The low three bits hold the point type (0 start, 1 line, 3 Bezier) and the high
                // bits hold flags, with 0x80 marking the last point of a closed subpath. After
                // Flatten only start and line points remain, so no Bezier branch is needed.
                int pointType = gp.PathTypes[i] & 0x07;
                int typeFlags = gp.PathTypes[i] & 0xF8;

                if (pointType == 0) // start
                {
                    // A start point begins a fresh loop; the previous loop was already handed to
                    // the complex if it was closed.
                    loop = new Polygon2d();
                    loop.AppendVertex(p2);
                }
                else if (pointType == 1) // append
                {
                    loop.AppendVertex(p2);
                    if ((typeFlags & 0x80) != 0) // close
                    {
                        // A last point within 0.001 of the first is dropped, so the polygon gets
                        // no zero-length closing edge. For example, a loop starting at (10, 20)
                        // and ending at (10, 20.0004) loses that last vertex.
                        int lastid = loop.VertexCount - 1;
                        if (loop[0].Distance(loop[lastid]) < 0.001)
                        {
                            loop.RemoveVertex(lastid);
                        }

                        complex.Add(loop);
                    }
                }
            }

            // Nested loops are sorted into solid regions, each an outer boundary with its holes,
            // so a letter such as O comes back as one region with one hole.
            var figures = complex.FindSolidRegions(0, false).Polygons;

            // Mirroring about y = emSize/2 turns the downward GDI+ axis upward: with emSize 64, y
            // 10 becomes 54. The mirror also reverses the geometric orientation of every loop.
            foreach (var figure in figures)
            {
                // y 軸反転
                figure.Transform(v => new Vector2d(v.x, emSize-v.y));
            }

            return figures;
        }

    }
}
