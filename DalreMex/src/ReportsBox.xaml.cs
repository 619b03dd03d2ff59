/*
 * Draws a clickable tooth chart. Each tooth's image is a slice cut from one of three full-chart
 * sprites (plain, glowing, selected), and tooth selection and tab focus are passed on to the
 * owning main window. SelectImageSource loads the sprite for a state into allTeeth, and
 * getButtomImage then cuts one tooth's slice from it, so a sprite must be chosen before each slice
 * is cut. Slice rectangles come from ICoords, and a tooth's width is taken from the x of the next
 * entry to its right. buttonPressed records for each button whether it is selected, and the click,
 * hover and leave handlers read it to decide which sprite to cut from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DalreMex
{
    /// <summary>
    /// Interaction logic for ReportsBox.xaml
    /// </summary>
    public partial class ReportsBox : UserControl
    {
        /// <summary>
        /// Keyed by button name without the leading "I" (e.g. "UR1"); true means selected. Entries
        /// are added on first hover, leave or click, or by setButtonsImage, so a missing key means
        /// the button has not been touched yet.
        /// </summary>
        private Dictionary<string, Boolean> buttonPressed = new Dictionary<string, Boolean>();
        /// <summary>
        /// Holds the sprite last loaded by SelectImageSource; getButtomImage casts its Source to
        /// BitmapImage, so it must be set before any slice is cut.
        /// </summary>
        private Image allTeeth;
        /// <summary>
        /// Assigned from outside; the focus handlers check it for null, but the tooth click and
        /// hover handlers use it directly.
        /// </summary>
        public  MainWindow mainWindow { get; set; }
        /// <summary>
        /// Image controls keyed by their own names ("IUR1" and so on), so a button name with "I" in
        /// front finds the image that belongs to that button.
        /// </summary>
        private Dictionary<string, FrameworkElement> controls = new Dictionary<string, FrameworkElement>();
        private enum ButtonState { Normal, Hover, Select };
        /// <summary>
        /// Top-left corner of each tooth's slice in sprite pixels, keyed by image name. The extra
        /// keys "IUR0", "IUL7", "ILR0" and "ILL7" have no control; they only mark the right edge of
        /// the outermost slice on each side.
        /// </summary>
        private Dictionary<string, System.Windows.Point> ICoords;
        /// <summary>
        /// Bottom edges of the upper and lower rows in sprite pixels; a slice's height is the edge
        /// for its row minus the row's top y.
        /// </summary>
        private const int UpperButomY = 185;
        private const int LowerButomY = 360;

        public ReportsBox()
        {
            InitializeComponent();
            // Must run before the first getButtomImage call below, which reads allTeeth.
            SelectImageSource(ButtonState.Normal);
            // On the right-hand sides x falls as the index rises (IUR6 at 152, IUR1 at 399), while
            // on the left-hand sides x rises with the index; getButtomImage relies on this to find
            // the neighbour to the right.
            ICoords = new Dictionary<string, Point>()
            {
                //Maxila
                { IUR6.Name, new System.Windows.Point(152,53)},
                { IUR5.Name, new System.Windows.Point(216,53)},
                { IUR4.Name, new System.Windows.Point(262,53)},
                { IUR3.Name, new System.Windows.Point(306,53)},
                { IUR2.Name, new System.Windows.Point(355,53)},
                { IUR1.Name, new System.Windows.Point(399,53)},
                { "IUR0",    new System.Windows.Point(450,53)},

                { IUL6.Name, new System.Windows.Point(684,53)},
                { IUL5.Name, new System.Windows.Point(639,53)},
                { IUL4.Name, new System.Windows.Point(594,53)},
                { IUL3.Name, new System.Windows.Point(544,53)},
                { IUL2.Name, new System.Windows.Point(500,53)},
                { IUL1.Name, new System.Windows.Point(450,53)},  
                { "IUL7",    new System.Windows.Point(746,53)},

                //Mandilble
                { ILR6.Name, new System.Windows.Point(150, 220)},
                { ILR5.Name, new System.Windows.Point(219, 220)},
                { ILR4.Name, new System.Windows.Point(267, 220)},
                { ILR3.Name, new System.Windows.Point(316, 220)},
                { ILR2.Name, new System.Windows.Point(361, 220)},
                { ILR1.Name, new System.Windows.Point(402, 220)},
                { "ILR0",    new System.Windows.Point(444, 220)},

                { ILL6.Name, new System.Windows.Point(682, 220)},
                { ILL5.Name, new System.Windows.Point(632, 220)},
                { ILL4.Name, new System.Windows.Point(586, 220)},
                { ILL3.Name, new System.Windows.Point(538, 220)},
                { ILL2.Name, new System.Windows.Point(498, 220)},
                { ILL1.Name, new System.Windows.Point(456, 220)},  
                { "ILL7",    new System.Windows.Point(747, 220)}
            };

            // Each image gets its plain slice and is registered in controls; Stretch.Fill makes
            // the slice fill the image control's bounds whatever its aspect ratio.
            IUR1.Source = getButtomImage(IUR1.Name);
            IUR1.Stretch = Stretch.Fill;
            controls.Add(IUR1.Name, IUR1);

            IUR2.Source = getButtomImage(IUR2.Name);
            IUR2.Stretch = Stretch.Fill;
            controls.Add(IUR2.Name, IUR2);

            IUR3.Source = getButtomImage(IUR3.Name);
            IUR3.Stretch = Stretch.Fill;
            controls.Add(IUR3.Name, IUR3);

            IUR4.Source = getButtomImage(IUR4.Name);
            IUR4.Stretch = Stretch.Fill;
            controls.Add(IUR4.Name, IUR4);

            IUR5.Source = getButtomImage(IUR5.Name);
            IUR5.Stretch = Stretch.Fill;
            controls.Add(IUR5.Name, IUR5);

            IUR6.Source = getButtomImage(IUR6.Name);
            IUR6.Stretch = Stretch.Fill;
            controls.Add(IUR6.Name, IUR6);
            
            IUL1.Source = getButtomImage(IUL1.Name);
            IUL1.Stretch = Stretch.Fill;
            controls.Add(IUL1.Name, IUL1);

            IUL2.Source = getButtomImage(IUL2.Name);
            IUL2.Stretch = Stretch.Fill;
            controls.Add(IUL2.Name, IUL2);

            IUL3.Source = getButtomImage(IUL3.Name);
            IUL3.Stretch = Stretch.Fill;
            controls.Add(IUL3.Name, IUL3);

            IUL4.Source = getButtomImage(IUL4.Name);
            IUL4.Stretch = Stretch.Fill;
            controls.Add(IUL4.Name, IUL4);

            IUL5.Source = getButtomImage(IUL5.Name);
            IUL5.Stretch = Stretch.Fill;
            controls.Add(IUL5.Name, IUL5);

            IUL6.Source = getButtomImage(IUL6.Name);
            IUL6.Stretch = Stretch.Fill;
            controls.Add(IUL6.Name, IUL6);

            ILR1.Source = getButtomImage(ILR1.Name);
            ILR1.Stretch = Stretch.Fill;
            controls.Add(ILR1.Name, ILR1);

            ILR2.Source = getButtomImage(ILR2.Name);
            ILR2.Stretch = Stretch.Fill;
            controls.Add(ILR2.Name, ILR2);

            ILR3.Source = getButtomImage(ILR3.Name);
            ILR3.Stretch = Stretch.Fill;
            controls.Add(ILR3.Name, ILR3);

            ILR4.Source = getButtomImage(ILR4.Name);
            ILR4.Stretch = Stretch.Fill;
            controls.Add(ILR4.Name, ILR4);

            ILR5.Source = getButtomImage(ILR5.Name);
            ILR5.Stretch = Stretch.Fill;
            controls.Add(ILR5.Name, ILR5);

            ILR6.Source = getButtomImage(ILR6.Name);
            ILR6.Stretch = Stretch.Fill;
            controls.Add(ILR6.Name, ILR6);

            ILL1.Source = getButtomImage(ILL1.Name);
            ILL1.Stretch = Stretch.Fill;
            controls.Add(ILL1.Name, ILL1);

            ILL2.Source = getButtomImage(ILL2.Name);
            ILL2.Stretch = Stretch.Fill;
            controls.Add(ILL2.Name, ILL2);

            ILL3.Source = getButtomImage(ILL3.Name);
            ILL3.Stretch = Stretch.Fill;
            controls.Add(ILL3.Name, ILL3);

            ILL4.Source = getButtomImage(ILL4.Name);
            ILL4.Stretch = Stretch.Fill;
            controls.Add(ILL4.Name, ILL4);

            ILL5.Source = getButtomImage(ILL5.Name);
            ILL5.Stretch = Stretch.Fill;
            controls.Add(ILL5.Name, ILL5);

            ILL6.Source = getButtomImage(ILL6.Name);
            ILL6.Stretch = Stretch.Fill;
            controls.Add(ILL6.Name, ILL6);
        }

       
        /// <summary>
        /// Space tab focus shows curves, hides measures and asks the main window to refresh its
        /// measure data.
        /// </summary>
        private void Space_GotFocus(object sender, RoutedEventArgs e)
        {
            if (mainWindow != null)
            {
                mainWindow.ShowCurves = true;
                mainWindow.ShowMeasures = false;
                mainWindow.UpdateMeasureData();
            }
		}

        /// <summary>
        /// Tooth width tab focus hides curves and shows measures, without a refresh.
        /// </summary>
        private void TeethWidth_GotFocus(object sender, RoutedEventArgs e)
        {
            if(mainWindow != null)
            {
                mainWindow.ShowCurves = false;
                mainWindow.ShowMeasures = true;
            }
        }

        /// <summary>
        /// Shared by the tooth buttons; the sender's name with "I" in front must be a key in
        /// controls. An unselected tooth becomes selected and current. A selected tooth with Shift
        /// held asks whether to remove its measure, and without Shift it just becomes the current
        /// tooth.
        /// </summary>
        private void UR1_Click(object sender, RoutedEventArgs e)
        {
            var tooth = sender as Button;

            if (buttonPressed.ContainsKey(tooth.Name) == true)
            {
                if (buttonPressed[tooth.Name] == false)
                {
                    SelectImageSource(ButtonState.Select);
                    buttonPressed[tooth.Name] = true;
                    mainWindow.ToothName = tooth.Name;
                }
                else
                {
                    if((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                    {
                        // Only Yes removes the measure; No and Cancel both make the tooth current
                        // again.
                        var result = MessageBox.Show($"Do you want to remove meassure of tooth {tooth.Name}?", "Remove Measure", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                        if (result == MessageBoxResult.Yes)
                        {
                            SelectImageSource(ButtonState.Normal);
                            buttonPressed[tooth.Name] = false;
                            mainWindow.RemoveToothMeassure(tooth.Name);
                        }
                        else
                        {
                            mainWindow.ToothName = tooth.Name;
                        }
                    }
                    else
                    {
                        mainWindow.ToothName = tooth.Name;
                    }
                }
            }
            else
            {
                // Reached only when the button has not been hovered or left before; it is marked
                // selected, but ToothName is not set on this path.
                SelectImageSource(ButtonState.Select);
                buttonPressed.Add(tooth.Name, true);
            }

            (controls["I" + tooth.Name] as Image).Source = getButtomImage("I" + tooth.Name);
        }

        /// <summary>
        /// The tooltip defaults to the bare name and becomes a three-line panel when the main
        /// window holds a measurement whose Name equals the button name.
        /// </summary>
        private void UR1_MouseEnter(object sender, MouseEventArgs e)
        {
            var tooth = sender as Button;
            tooth.ToolTip = tooth.Name;
            if (mainWindow.Teeth.Count > 0)
            {
                // Takes the first measurement with a matching Name; null when none matches,
                // leaving the plain tooltip.
                var toothWidth = mainWindow.Teeth.FirstOrDefault(p => p.Name.Equals(tooth.Name));
                if (toothWidth != null)
                {
					// Overwritten by the panel assigned a few lines below.
					tooth.ToolTip = "Tooth: " + tooth.Name + "\nMeasure: " + toothWidth.ToothSize.ToString() + "\nHold Shift to remove it";
					var panel = new StackPanel();
					panel.Children.Add(new TextBlock() { Text = "Tooth: " + tooth.Name });
					panel.Children.Add(new TextBlock() { Text = "Measure: " + toothWidth.ToothSize.ToString() });
					panel.Children.Add(new TextBlock() { Text = "Hold Shift to Remove This Measurement", FontWeight = FontWeights.Bold });
					tooth.ToolTip = panel;
				}
            }

            // Hover shows the glow only on unselected buttons; a selected one keeps the selected
            // sprite.
            if(buttonPressed.ContainsKey(tooth.Name) == true)
            {
                if(buttonPressed[tooth.Name] == false)
                {
                    SelectImageSource(ButtonState.Hover);
                }
                else
                {
                    SelectImageSource(ButtonState.Select);
                }
            }
            else
            {
                // First contact registers the button as unselected.
                SelectImageSource(ButtonState.Hover);
                buttonPressed.Add(tooth.Name, false);
            }

            (controls["I" + tooth.Name] as Image).Source = getButtomImage("I" + tooth.Name);
        }

        /// <summary>
        /// Restores the selected slice for a selected button and the plain slice for all others.
        /// </summary>
        private void UR1_MouseLeave(object sender, MouseEventArgs e)
        {
            var tooth = sender as Button;
            if (buttonPressed.ContainsKey(tooth.Name) == true)
            {
                if (buttonPressed[tooth.Name] == true)
                {
                    SelectImageSource(ButtonState.Select);
                }
                else
                {
                    SelectImageSource(ButtonState.Normal);
                }
            }
            else
            {
                SelectImageSource(ButtonState.Normal);
                buttonPressed.Add(tooth.Name, false);
            }

            (controls["I" + tooth.Name] as Image).Source = getButtomImage("I" + tooth.Name);
        }

        /// <summary>
        /// Each call decodes a fresh BitmapImage from the pack resource and replaces allTeeth; the
        /// default branch serves Select.
        /// </summary>
        private void SelectImageSource(ButtonState state)
        {
            switch (state)
            {
                case ButtonState.Normal:
                    allTeeth = new Image() { Source = new BitmapImage(new Uri("pack://application:,,,/Images/teeth.png")) };
                    break;
                case ButtonState.Hover:
                    allTeeth = new Image() { Source = new BitmapImage(new Uri("pack://application:,,,/Images/teeth-glow.png")) };
                    break;
                default:
                    allTeeth = new Image() { Source = new BitmapImage(new Uri("pack://application:,,,/Images/teeth-glow-selected1.png")) };
                    break;
            }
        }

        /// <summary>
        /// Cuts one tooth's slice from allTeeth. For "IUR6": index 6, prefix "IUR", neighbour
        /// "IUR5", width 216-152=64; y 53 is below 185, so height is 185-53=132, giving a 64×132
        /// rectangle at (152,53). For "ILL6": neighbour "ILL7", width 747-682=65, height
        /// 360-220=140.
        /// </summary>
        BitmapImage getButtomImage(string imageIndex)
        {
            // Expects a three-character prefix followed by a number; int.Parse throws
            // FormatException otherwise, and a name or neighbour missing from ICoords throws
            // KeyNotFoundException.
            var index = int.Parse(imageIndex.Substring(3));
            var upperMandibleIndex = imageIndex.Substring(0, 3);
            var lowerMandibleIndex = "";
            // On the right-hand sides the next slice to the right has index-1 (IUR1 leads to
            // IUR0); on the left-hand sides it has index+1 (IUL6 leads to IUL7).
            if (upperMandibleIndex.Equals("IUR") || upperMandibleIndex.Equals("ILR"))
            {
                lowerMandibleIndex = upperMandibleIndex + (index - 1).ToString();
            }
            else
            {
                lowerMandibleIndex = upperMandibleIndex + (index + 1).ToString();
            }

            var bitMap = (BitmapImage)allTeeth.Source;

            var xSize = (int)(ICoords[lowerMandibleIndex].X - ICoords[imageIndex].X);
            var ySize = 0;
            // A top y above the upper row's bottom edge marks a tooth in the upper row.
            if (ICoords[imageIndex].Y < UpperButomY)
            {
                // (upper buttom)
                ySize = (int) (UpperButomY - ICoords[imageIndex].Y);
            }
            else
            {
                // (lower buttom)
                ySize = (int)(LowerButomY - ICoords[imageIndex].Y);
            }

            var imageSize = new System.Drawing.Size(xSize, ySize);

            return ClipRectangularPortion(bitMap, ICoords[imageIndex], imageSize);
        }

        /// <summary>
        /// Converts the sprite to a GDI+ bitmap, clones the requested rectangle, paints it at the
        /// origin of a new bitmap of the same size and converts the result back. Clone needs the
        /// rectangle to lie inside the sprite.
        /// </summary>
        BitmapImage ClipRectangularPortion(BitmapImage bitmapImage, Point corner, System.Drawing.Size imageSize)
        {
            var bitm = new System.Drawing.Bitmap(imageSize.Width, imageSize.Height);
            var rect = new System.Drawing.Rectangle(new System.Drawing.Point((int)corner.X, (int)corner.Y), imageSize);
            
            using (var img = ToBitmap(bitmapImage))
            {
                using (var portion = img.Clone(rect, img.PixelFormat))
                {
                    using (var brush = new System.Drawing.TextureBrush(portion))
                    {
                        using (var g = System.Drawing.Graphics.FromImage(bitm))
                        {
                            // TextureBrush tiles from the origin, so filling exactly imageSize
                            // draws the cloned portion once with no repeat.
                            g.FillRectangle(brush, 0, 0, imageSize.Width, imageSize.Height);
                        }
                    }
                }
            }
            
            return ToBitmapImage(bitm);
        }

        /// <summary>
        /// Round-trips through a PNG in memory to turn a GDI+ bitmap into a WPF image.
        /// </summary>
        private BitmapImage ToBitmapImage(System.Drawing.Bitmap bitmap)
        {
            var bitmapImage = new BitmapImage();
            using (var memory = new System.IO.MemoryStream())
            {
                bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
                // Rewinds after Save so the decoder reads from the start of the PNG.
                memory.Position = 0;
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memory;
                // OnLoad decodes during EndInit, so the image stays usable after the using block
                // disposes the stream.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
            }

            return bitmapImage;
        }

        /// <summary>
        /// Encodes the WPF image as BMP into memory and decodes that with GDI+.
        /// </summary>
        private System.Drawing.Bitmap ToBitmap(BitmapImage bitmapImage)
        {
            using (var memory = new System.IO.MemoryStream())
            {
                var encoder = new BmpBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmapImage));
                encoder.Save(memory);
                // A GDI+ bitmap built from a stream needs that stream for its lifetime; copying it
                // into a second Bitmap yields one independent of memory, which is disposed when
                // the block ends.
                return new System.Drawing.Bitmap(new System.Drawing.Bitmap(memory));
            }
        }

        /// <summary>
        /// Shows the two lengths as given, with no formatting.
        /// </summary>
        public void UpdateTBMeasures(string maxila, string mandible)
        {
            TBMaxillaLenght.Text = maxila;
            TBMandibleLenght.Text = mandible;
        }

        /// <summary>
        /// Plain tab focus hides both curves and measures.
        /// </summary>
        private void TabItem_GotFocus(object sender, RoutedEventArgs e)
        {
            if (mainWindow != null)
            {
                mainWindow.ShowCurves = false;
                mainWindow.ShowMeasures = false;
            }
        }

        /// <summary>
        /// Bolton tab focus shows measures and refreshes the measure data, like Space but without
        /// curves.
        /// </summary>
        private void Bolton_GotFocus(object sender, RoutedEventArgs e)
        {
            if (mainWindow != null)
            {
                mainWindow.ShowCurves = false;
                mainWindow.ShowMeasures = true;
                mainWindow.UpdateMeasureData();
            }
        }

        /// <summary>
        /// Arch tab focus hides both curves and measures.
        /// </summary>
        private void Arch_GotFocus(object sender, RoutedEventArgs e)
        {
            if (mainWindow != null)
            {
                mainWindow.ShowCurves = false;
                mainWindow.ShowMeasures = false;
            }
        }

        /// <summary>
        /// OB tab focus hides both curves and measures.
        /// </summary>
        private void OBItem_GotFocus(object sender, RoutedEventArgs e)
        {
            if (mainWindow != null)
            {
                mainWindow.ShowCurves = false;
                mainWindow.ShowMeasures = false;
            }
        }

        /// <summary>
        /// Measurements tab focus hides both curves and measures.
        /// </summary>
        private void Measurements_GotFocus(object sender, RoutedEventArgs e)
        {
            if (mainWindow != null)
            {
                mainWindow.ShowCurves = false;
                mainWindow.ShowMeasures = false;
            }
        }

        /// <summary>
        /// Marks a tooth selected from outside: "UR1" matches the image key "IUR1" through
        /// Contains, and Key drops the "I". It acts only when buttonPressed has no entry, so a
        /// tooth already hovered (false) or selected stays unchanged. When nothing matches, the
        /// default pair has a null Key and nothing happens.
        /// </summary>
        public void setButtonsImage(string Name)
        {
            // The selected sprite must be loaded before getButtomImage cuts the slice below.
            SelectImageSource(ButtonState.Select);

            if (controls.Count > 0)
            {
                var query = controls.Where(p => p.Key.Contains(Name)).FirstOrDefault();
                string Key = query.Key?.Substring(1);
                if (query.Key != null && !buttonPressed.ContainsKey(Key))
                {
                    (query.Value as Image).Source = getButtomImage(query.Key);
                    buttonPressed.Add(Key, true);
                }
            }
        }
    }
}
