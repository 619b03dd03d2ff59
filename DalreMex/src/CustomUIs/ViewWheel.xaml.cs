/*
 * A navigation panel control: hovering over a view region shows its highlight canvas, and clicking
 * forwards the event to a handler on the application's MainWindow. Two flags, UpperBase and
 * LowerBase, decide whether the upper and lower arch canvases are shown, and UpdateBases applies
 * them. The arch buttons mirror these flags into MainWindow's ViewUpperCb and ViewLowerCb
 * checkboxes, and UpdateBases(true) reads them back from there. ToothSelected swaps the background
 * canvas and gates the tooth-view highlights.
 */
using DalreMex.Modeling;
using GarroLix.Tools;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DalreMex.CustomUIs
{
	/// <summary>
	/// Interaction logic for ViewWheel.xaml
	/// </summary>
	public partial class ViewWheel : UserControl
	{
		/// <summary>
		/// Written only by the ToothSelected setter, which also switches the background canvases.
		/// </summary>
		private bool _toothSelected { get; set; } = false;

		public bool ToothSelected
		{
			get
			{ return _toothSelected; }
			set
			{
				_toothSelected = value;

				// Exactly one of the two backgrounds is visible after each assignment; the
				// highlight canvases are left as they are.
				if(value)
				{
					this.BackgroundCanvas.Visibility = Visibility.Hidden;
					this.BackgroundCanvasWithToothSelection.Visibility = Visibility.Visible;
				}
				else
				{
					this.BackgroundCanvas.Visibility = Visibility.Visible;
					this.BackgroundCanvasWithToothSelection.Visibility = Visibility.Hidden;
				}
			}
		}

		/// <summary>
		/// Both flags start true, but arch canvas visibility comes from the XAML until UpdateBases
		/// first runs, because the constructor does not call it.
		/// </summary>
		public bool UpperBase { get; set; } = true;

		public bool LowerBase { get; set; } = true;

		public ViewWheel()
		{
			InitializeComponent();
			// Starts with every highlight canvas hidden, whatever the XAML sets.
			HideAllHighLights();
		}

		/// <summary>
		/// Unlike the occlusal handlers, this does not clear other highlights first, so the frontal
		/// highlight stays visible until something calls HideAllHighLights.
		/// </summary>
		private void FrontViewBorder1_MouseEnter(object sender, MouseEventArgs e)
		{
			this.FrontalViewHighlightCanvas.Visibility = Visibility.Visible;
		}

		private void LeftViewBorder1_MouseEnter(object sender, MouseEventArgs e)
		{
			this.LeftViewHighLightCanvas.Visibility = Visibility.Visible;
		}

		private void UpperOcclusalBorder1_MouseEnter(object sender, MouseEventArgs e)
		{
			HideAllHighLights();
			this.UpperOcclusalHighlightCanvas.Visibility = Visibility.Visible;
		}

		/// <summary>
		/// Called only from the constructor, the two occlusal enter handlers and the upper occlusal
		/// leave handler.
		/// </summary>
		private void HideAllHighLights()
		{
			this.UpperOcclusalHighlightCanvas.Visibility = Visibility.Hidden;
			this.LowerOcclusalHighLightCanvas.Visibility = Visibility.Hidden;
			this.LeftViewHighLightCanvas.Visibility = Visibility.Hidden;
			this.FrontalViewHighlightCanvas.Visibility = Visibility.Hidden;
			this.VestibularViewHighlightCanvas.Visibility = Visibility.Hidden;
			this.RightViewHighlightCanvas.Visibility = Visibility.Hidden;
			this.ToothLateralViewHighlightCanvas.Visibility = Visibility.Hidden;
			this.ToothFrontalViewHighlightCanvas.Visibility = Visibility.Hidden;
			this.ToothOcclusalViewHighlightCanvas.Visibility = Visibility.Hidden;
			this.UpperArchHighlightCanvas.Visibility = Visibility.Hidden;
			this.LowerArchHighlightCanvas.Visibility = Visibility.Hidden;
		}

		private void LowerOcclusalBorder1_MouseEnter(object sender, MouseEventArgs e)
		{
			HideAllHighLights();
			this.LowerOcclusalHighLightCanvas.Visibility = Visibility.Visible;
		}

		private void RightViewBorder1_MouseEnter(object sender, MouseEventArgs e)
		{
			this.RightViewHighlightCanvas.Visibility = Visibility.Visible;
		}

		

		private void VestibularViewBorder1_MouseEnter(object sender, MouseEventArgs e)
		{
			this.VestibularViewHighlightCanvas.Visibility = Visibility.Visible;
		}

		private void UpperOcclusalBorder1_MouseDown(object sender, MouseButtonEventArgs e)
		{
			// Finds the first base whose model is on the upper arch; if that base is a dummy, the
			// click does nothing at all.
			if(((MainWindow)Application.Current.MainWindow).MainViewModel.Bases.Where(p=>p.ParentTheModel.Arch == Arches.Upper).FirstOrDefault().IsDummy)
			{
				return;
			}
			// Shows only the upper arch before switching the main view. Unlike the arch buttons,
			// this does not update the checkboxes, so a later UpdateBases(true) can undo it.
			this.UpperBase = true;
			this.LowerBase = false;
			UpdateBases();
			((MainWindow)Application.Current.MainWindow).UpperViewBN_Click(sender, e);
		}

		/// <summary>
		/// Passes the same sender and arguments on to the 3D control's handler.
		/// </summary>
		private void LeftViewBorder1_MouseDown(object sender, MouseButtonEventArgs e)
		{
			((MainWindow)Application.Current.MainWindow).View3DControl1.Rectangle_MouseDown(sender, e);
		}

		private void LowerOcclusalBorder1_MouseDown(object sender, MouseButtonEventArgs e)
		{

			if (((MainWindow)Application.Current.MainWindow).MainViewModel.Bases.Where(p => p.ParentTheModel.Arch == Arches.Lower).FirstOrDefault().IsDummy)
			{
				return;
			}
			this.UpperBase = false;
			this.LowerBase = true;
			UpdateBases();
			((MainWindow)Application.Current.MainWindow).LowerViewBN_Click(sender, e);
		}

		private void UpperOcclusalBorder1_MouseLeave(object sender, MouseEventArgs e)
		{
			HideAllHighLights();
		}

		private void UpperArchButton1_MouseEnter(object sender, MouseEventArgs e)
		{
			this.UpperArchHighlightCanvas.Visibility = Visibility.Visible;
		}

		private void LowerArchButton1_MouseEnter(object sender, MouseEventArgs e)
		{
			this.LowerArchHighlightCanvas.Visibility = Visibility.Visible;
		}

		/// <summary>
		/// Tooth view highlights appear only while a tooth is selected; otherwise hovering has no
		/// effect.
		/// </summary>
		private void ToothLateralView1_MouseEnter(object sender, MouseEventArgs e)
		{
			if(ToothSelected)
				this.ToothLateralViewHighlightCanvas.Visibility = Visibility.Visible;
		}

		private void CuttinPlaneLeftBorder_MouseEnter(object sender, MouseEventArgs e)
		{
		}

		private void ToothOcclusalView1_MouseEnter(object sender, MouseEventArgs e)
		{
			if(ToothSelected)
				this.ToothOcclusalViewHighlightCanvas.Visibility = Visibility.Visible;
		}

		private void ToothFrontView1_MouseEnter(object sender, MouseEventArgs e)
		{
			if(ToothSelected)
				this.ToothFrontalViewHighlightCanvas.Visibility = Visibility.Visible;
		}

		private void UpperArchButton1_MouseDown(object sender, MouseButtonEventArgs e)
		{
			// The toggled value is copied to the checkbox before redrawing, so that a later
			// UpdateBases(true) reads back the same state.
			this.UpperBase = !this.UpperBase;
			((MainWindow)Application.Current.MainWindow).control.ViewUpperCb.IsChecked = this.UpperBase;
			
			UpdateBases();
		}

		public void UpdateBases(bool getOldVersionValue = false)
		{
			// With true, both flags are first reloaded from the checkboxes, overriding any value
			// set directly. IsChecked.Value throws if a checkbox is in the null (indeterminate)
			// state. Example: after an upper occlusal click sets upper=true and lower=false,
			// UpdateBases(true) with both boxes checked shows both canvases again.
			if(getOldVersionValue)
			{
				this.LowerBase = ((MainWindow)Application.Current.MainWindow).control.ViewLowerCb.IsChecked.Value;
				this.UpperBase = ((MainWindow)Application.Current.MainWindow).control.ViewUpperCb.IsChecked.Value;
			}

			if(UpperBase)
			{
				this.UpperCanvas.Visibility = Visibility.Visible;
			}
			else
			{
				this.UpperCanvas.Visibility = Visibility.Hidden;
			}

			if (LowerBase)
			{
				this.LowerCanvas.Visibility = Visibility.Visible;
			}
			else
			{
				this.LowerCanvas.Visibility = Visibility.Hidden;
			}
		}

		private void LowerArchButton1_MouseDown(object sender, MouseButtonEventArgs e)
		{
			this.LowerBase = !this.LowerBase;
			((MainWindow)Application.Current.MainWindow).control.ViewLowerCb.IsChecked = this.LowerBase;
			UpdateBases();
		}

		private void ToothLateralView1_MouseDown(object sender, MouseButtonEventArgs e)
		{
			((MainWindow)Application.Current.MainWindow).TorqueBn_Click(sender, e);
		}

		private void ToothFrontView1_MouseDown(object sender, MouseButtonEventArgs e)
		{
			((MainWindow)Application.Current.MainWindow).AngulationBn_Click(sender, e);
		}

		private void ToothOcclusalView1_MouseDown(object sender, MouseButtonEventArgs e)
		{
			((MainWindow)Application.Current.MainWindow).RotationBn_Click(sender, e);
			// Runs after the rotation handler, re-syncing the arch canvases with the checkbox
			// state.
			UpdateBases(true);
		}
	}
}
