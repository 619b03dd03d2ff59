/*
 * Pairs formatted text with its draw point; only this assembly can set either.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace DalreMex
{
    public class AlignerDisplay
    {
        public FormattedText FormattedText { get; internal set; }

		public Point DrawPoint { get; internal set; }
	}
}
