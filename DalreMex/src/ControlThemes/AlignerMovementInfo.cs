/*
 * Holds the display state of one step bar in an aligner movement timeline and raises
 * PropertyChanged so bound views refresh. The constructor sets DefaultSpeed before Speed, because
 * the Speed setter formats a short speed label and, through SetColor, compares the speed with
 * DefaultSpeed to pick a fill brush and one of the Lite, Standard, Hard or Passive flags. It then
 * sets borders and corners from the step's first or last position. After SetAsDelay, any later
 * speed change takes the "Delay" palette color instead of a speed band.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DalreMex.Controls;
using DalreMex.Modeling;
using DalreMex.Themes;

namespace DalreMex.ControlThemes
{

	public class AlignerMovementInfo : INotifyPropertyChanged
	{
		private Visibility _visibility;
		private double _speed;
		/// <summary>
		/// Centre of the Standard band in SetColor; speeds within 0.01 of it count as standard.
		/// </summary>
		public double DefaultSpeed;
		private SolidColorBrush _borderColor;

		public AlignerMovementInfo(double defaultSpeed, int stepId, bool isLast = false, bool isFirst = false, bool isSetup = false, double speed = 0)
		{
			DefaultSpeed = defaultSpeed;
			Visibility = Visibility.Hidden;
			StepId = stepId;
			IsLast = isLast;
			IsFirst = isFirst;
			// FindResource throws if the key is not in the application resources, so this needs a
			// running Application with that brush defined.
			BorderColor = (SolidColorBrush)Application.Current.FindResource("GalronexStrokeBrushActiveGray");
			// IsEmptyDelay is still false here, so the initial color is always chosen from the
			// speed bands.
			Speed = speed;

			// The control point is shown only for setup steps with a positive speed; the field is
			// written directly because nothing can be subscribed yet.
			if (isSetup && Speed > 0)
			{
				controlPoint = Visibility.Visible;
			}

			UpdateBorders(isFirst, isLast);
		}

		public double ItemWidth {get; set;}
		public Thickness LinePosition { get; set; }

		public Visibility Visibility
		{
			get => _visibility;
			set
			{
				_visibility = value;
				NotifyPropertyChanged("Visibility");
			}
		}

		private Brush color;
		public Brush Color
		{
			get { return color; }
			set
			{
				color = value;
				NotifyPropertyChanged("Color");
			}
		}

		public bool Hard { get; private set; }
		public bool Standard { get; private set; }
		public bool Lite { get; private set; }
		public bool Passive { get; set; }

		public SolidColorBrush BorderColor
		{
			get => _borderColor;
			set
			{
				_borderColor = value;
				NotifyPropertyChanged("BorderColor");
			}
		}

		private Visibility _borderVisibility = Visibility.Collapsed;
		public Visibility BorderVisibility
		{
			get => _borderVisibility;
			set
			{
				_borderVisibility = value;
				NotifyPropertyChanged("BorderVisibility");
			}
		}

		//Corners
		private CornerRadius setupCornerRadius = new CornerRadius(2);
		public CornerRadius SetupCornerRadius
		{
			get => setupCornerRadius;
			set
			{
				setupCornerRadius = value;
				NotifyPropertyChanged("SetupCornerRadius");
			}
		}

		public int StepId { get; set; }
		public bool IsLast { get; }
		public bool IsFirst { get; }
		public BarResizeModes ResizeMode { get; set; }

		/// <summary>
		/// Setting a speed refreshes SpeedString and Color, which raise their own notifications; no
		/// notification is raised under the name "Speed".
		/// </summary>
		public double Speed
		{
			get => _speed;
			set
			{
				_speed = value;
				SetSpeedString(Speed);
				SetColor();
			}
		}

		/// <summary>
		/// Builds a compact label: below 0.00005 in magnitude it is empty. Otherwise a zero integer
		/// part is dropped and all rounded decimals kept, so 0.25 gives ".25" and -0.5 gives "-.5".
		/// A nonzero integer part keeps one truncated decimal, so 1.25 gives "1.2" and 2 gives
		/// "2.0". 0.00006 passes the first test but rounds to 0, giving ".0".
		/// </summary>
		public void SetSpeedString(double speed)
		{
			string value = "";
			if (Math.Round(speed, 4) == 0) value = "";

			else
			{
				// Invariant culture guarantees '.' as the separator that Split relies on.
				var values = Math.Round(speed, 2).ToString(CultureInfo.InvariantCulture).Split('.');

				if (values[0] == "0") value = ".";
				else if (values[0] == "-0") value = "-.";
				else
					value = values[0] + ".";

				if (values.Count() > 1)
				{
					if (values[0] == "0" || values[0] == "-0")
						value += values[1];
					else value += values[1][0].ToString();
				}
				else value += "0";
			}

			SpeedString = value;
		}

		private string speedString;
		public string SpeedString
		{
			get => speedString;
			set
			{
				speedString = value;
				NotifyPropertyChanged("SpeedString");
			}
		}

		private Visibility controlPoint = Visibility.Collapsed;
		public Visibility ControlPoint
		{
			get => controlPoint;
			set
			{
				controlPoint = value;
				NotifyPropertyChanged("ControlPoint");
			}
		}

		private Brush textForeground = new SolidColorBrush(Colors.Black);
		public Brush TextForeground
		{
			get => textForeground;
			set
			{
				textForeground = value;
				NotifyPropertyChanged("TextForeground");
			}
		}

		private Visibility resizeVisibleStart = Visibility.Collapsed;
		public Visibility ResizeVisibleStart
		{
			get => resizeVisibleStart;
			set
			{
				resizeVisibleStart = value;
				NotifyPropertyChanged("ResizeVisibleStart");
			}
		}

		private Visibility resizeVisibleEnd = Visibility.Collapsed;
		public Visibility ResizeVisibleEnd
		{
			get => resizeVisibleEnd;
			set
			{
				resizeVisibleEnd = value;
				NotifyPropertyChanged("ResizeVisibleEnd");
			}
		}

		public bool IsEmptyDelay { get; set; }
		public bool IsSelected { get; internal set; }
		public ToothGalronexVisual3D Tooth { get; set; }

		public DelaysAlignerBar StepBar { get; set; }

		private Thickness borderThickness = new Thickness(1, 1, 0, 1);
		public Thickness BorderThickness
		{
			get => borderThickness;
			set
			{
				borderThickness = value;
				NotifyPropertyChanged("BorderThickness");
			}
		}

		private CornerRadius cornerRadius = new CornerRadius(0,0,0,0);
		public CornerRadius CornerRadius
		{
			get => cornerRadius;
			set
			{
				cornerRadius = value;
				NotifyPropertyChanged("CornerRadius");
			}
		}

		public AlignerMovementContainer Container { get; set; }

		public bool TempEmptyDelay { get; set; }
		public bool Highlighted { get; set; }
		public bool IsPainted { get; set; }
		public bool EndAligner { get; set; }
		public SequenceDataType? SequenceDataTypeOverride { get; set; }
		public (SequenceDataType dataType, SequenceMovementData )? SequenceDataType { get; set; }

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Thickness is left, top, right, bottom and CornerRadius runs clockwise from top-left.
		/// Every case except the last bar and the single bar omits the right edge. Only the outer
		/// ends of the run get rounded corners.
		/// </summary>
		public void UpdateBorders(bool isFirst, bool isLast)
		{
			if (isFirst & isLast)
			{
				BorderThickness = new Thickness(1, 1, 1, 1);
				CornerRadius = new CornerRadius(6,6,6,6);
			}
			else
			{
				if (isFirst)
				{
					BorderThickness = new Thickness(1, 1, 0, 1);
					CornerRadius = new CornerRadius(6, 0, 0, 6);

				}
				else
				{
					if (isLast)
					{
						BorderThickness = new Thickness(1, 1, 1, 1);
						CornerRadius = new CornerRadius(0, 6, 6, 0);
					}
					else
					{
						BorderThickness = new Thickness(1, 1, 0, 1);
						CornerRadius = new CornerRadius(0, 0, 0, 0);
					}
				}

			}
		}

		public void NotifyPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Sets exactly one band flag unless the step is an empty delay, which returns before the
		/// flags are touched and so keeps their earlier values.
		/// </summary>
		private void SetColor()
		{
			if (IsEmptyDelay)
			{
				Color = new SolidColorBrush(App.StepBarColors["Delay"]);
				return;
			}

			Hard = Standard = Lite = Passive = false;
			// Magnitudes under 0.01, both positive and negative, count as passive.
			if (Math.Abs(_speed) < 0.01)
			{
				Color = (SolidColorBrush)Application.Current.FindResource("GalronexFillBrush2");
				Passive = true;
				return;
			}

			// With DefaultSpeed 0.25: 0.20 is Lite, 0.245 is Standard (0.24 up to but not
			// including 0.26), and 0.26 is Hard. A negative speed such as -0.5 also falls in Lite.
			if (_speed < DefaultSpeed - 0.01)
			{
				Color = new SolidColorBrush(App.StepBarColors["Lite"]);
				Lite = true;
			}
			else if (_speed >= DefaultSpeed - 0.01 && _speed < DefaultSpeed + 0.01)
			{
				Color = new SolidColorBrush(App.StepBarColors["Standard"]);
				Standard = true;
			}
			else
			{
				Color = new SolidColorBrush(App.StepBarColors["Hard"]);
				Hard = true;
			}
		}

		/// <summary>
		/// Paints a fixed RGB brush at once. Because of the flag, later SetColor calls use the
		/// "Delay" palette entry instead.
		/// </summary>
		internal void SetAsDelay()
		{
			IsEmptyDelay = true;
			Color = new SolidColorBrush(System.Windows.Media.Color.FromRgb(207, 108, 248));
		}

	}
}
