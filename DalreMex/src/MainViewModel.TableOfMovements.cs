/*
 * Builds and maintains a WPF grid of per-tooth movement values for whichever arch is shown, and
 * handles the mouse gestures on its cells. UpdateTableOfMovementsData replaces or appends one
 * tooth's row, made of an id cell, six value cells and optional progress bars measured against the
 * last setup. It then redraws the rounded highlight behind every selected tooth's row. Tooth-id
 * cells carry the ToothMovementData itself as Tag and drive selection through Tb_MouseDown1 and
 * Tb_MouseEnter, which then ask the tooth visual to update the table and repaint. Value cells
 * carry a (data, "ToothId-Kind") tuple that Tb_MouseDown parses, either to mark cells for transfer
 * or, with Ctrl, to drive that movement toward zero.
 */
using GarroTor.Portals;
using GarroLix.Tools;
using TorviLio;
using DalreMex.Modeling;
using TorviLio.SceneManipulators;
using TorviLio.Tools;
using DigitalRune.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DalreMex
{
    public partial class MainViewModel : Observable
    {
        /// <summary>
        /// Replaces or appends one tooth's row. data supplies the shown texts and values, and
        /// prevSetupData, which may be null, decides which values are bold as changed.
        /// lastSetupData is the reference the progress bars are scaled against; it is read without
        /// a null check, so it must be non-null.
        /// </summary>
        public void UpdateTableOfMovementsData(ToothMovementData data, ToothMovementData prevSetupData, ToothMovementData lastSetupData)
        {
            // Rows are found by tooth id, so a tooth without one cannot be placed.
            if(string.IsNullOrEmpty(data.ToothGalronexVisual.ToothId))
                return;

            // One arch is shown at a time: the lower arch counts as shown when its button is the
            // default, and teeth of the other arch are ignored.
            Arches arch = Arches.Upper;
            if (mainWindow.TableOfMovementsLowerBn.IsDefault)
                arch = Arches.Lower;
            if (data.ToothGalronexVisual.ParentTheModel.Arch != arch)
                return;

            int row = -1;
            // Only the tooth-id cell has a bare ToothMovementData Tag; value cells hold a tuple,
            // so this pattern finds the row's id cell and nothing else.
            var rowToothText = mainWindow.TableOfMovementsInternalGrid.Children.OfType<TextBlock>().FirstOrDefault(p => p.Tag != null && p.Tag is ToothMovementData t && t.ToothGalronexVisual.ToothId == data.ToothGalronexVisual.ToothId);
            if (rowToothText != null)
            {
                // For an existing row, its cells and bars are cleared and the row index is reused
                // so the tooth keeps its place; Borders in the row are handled with all the others
                // at the end.
                row = Grid.GetRow(rowToothText);
                // Matches are gathered first so that Children is not changed while it is being
                // enumerated.
                var elementsToRemove = new List<UIElement>();
                foreach (var textBlock in mainWindow.TableOfMovementsInternalGrid.Children.OfType<TextBlock>().Where(p => Grid.GetRow(p) == row))
                    elementsToRemove.Add(textBlock);
                foreach (var progressbar in mainWindow.TableOfMovementsInternalGrid.Children.OfType<ProgressBar>().Where(p => Grid.GetRow(p) == row))
                    elementsToRemove.Add(progressbar);
                foreach (var element in elementsToRemove)
                    mainWindow.TableOfMovementsInternalGrid.Children.Remove(element);
            }
            else
            {
                // A new row goes one below the lowest TextBlock row, e.g. rows 0 to 4 in use gives
                // row 5; First() needs at least one TextBlock already in the grid.
                row = Grid.GetRow(mainWindow.TableOfMovementsInternalGrid.Children.OfType<TextBlock>().OrderByDescending(p => Grid.GetRow(p)).First()) + 1;
            }

            //ToothId
            var tb = new TextBlock();
            tb.HorizontalAlignment = HorizontalAlignment.Stretch;
            tb.VerticalAlignment = VerticalAlignment.Center;
            tb.TextAlignment = TextAlignment.Center;
            tb.FontFamily = new FontFamily("pack://application:,,,/Fonts/#Montserrat");
            tb.FontWeight = FontWeights.Regular;
            tb.FontSize = 13;
            tb.Margin = new Thickness(10, 5, 0, 5);
            // With RxNumerationType.Normal the stored id is shown; otherwise GetEuropeanToothId
            // converts it to the digit-quadrant form.
            tb.Text = mainWindow._portalConfig.RxNumerationType == RxNumerationType.Normal ? data.ToothGalronexVisual.ToothId : GetEuropeanToothId(data.ToothGalronexVisual.ToothId);
            // This Tag is what the row lookups, the selection border code and
            // Tb_MouseDown1/Tb_MouseEnter rely on to reach the tooth.
            tb.Tag = data;
            tb.MouseDown += Tb_MouseDown1;
            tb.MouseEnter += Tb_MouseEnter;
            Grid.SetRow(tb, row);
            // The id cell keeps the default column 0; value cells go in columns 1 to 6.
            mainWindow.TableOfMovementsInternalGrid.Children.Add(tb);

            //IntrudeExtrude progressbar
            if (Math.Round(lastSetupData.IntrudeExtrudeValue, 2) > 0 && mainWindow.Aligner)
            {
                // A bar appears only with Aligner set and a final value that is positive after
                // rounding to two decimals, which also keeps the division away from zero. It shows
                // this step as a percent of the final value, e.g. 0.5 of 2.0 gives 25, on the
                // control's default 0 to 100 range. The bar is added before the value text in the
                // same cell, so the text draws over it.
                var pb = new ProgressBar();
                pb.Value = data.IntrudeExtrudeValue * 100 / lastSetupData.IntrudeExtrudeValue;
                pb.BorderThickness = new Thickness(0, 0, 0, 0);
                pb.Foreground = new SolidColorBrush(Colors.LightBlue);
                pb.Background = new SolidColorBrush(Colors.Transparent);
                Grid.SetRow(pb, row);
                Grid.SetColumn(pb, 1);
                mainWindow.TableOfMovementsInternalGrid.Children.Add(pb);
            }

            //IntrudeExtrudeValue
            tb = new TextBlock();
            tb.HorizontalAlignment = HorizontalAlignment.Stretch;
            tb.VerticalAlignment = VerticalAlignment.Center;
            tb.Padding = new Thickness(2);
            tb.TextAlignment = TextAlignment.Center;
            tb.FontFamily = new FontFamily("pack://application:,,,/Fonts/#Montserrat");
            tb.FontSize = 13;
            tb.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1f1f1f"));
            tb.Margin = new Thickness(2);
            tb.Text = data.IntrudeExtrude;
            // The key is tooth id and movement kind joined by '-'; Tb_MouseDown splits it on '-'
            // to get both parts back.
            tb.Tag = (data, data.ToothGalronexVisual.ToothId + "-IntrudeExtrude");
            // Bold marks a value that differs from the previous setup at the same rounding the bar
            // test uses, here two decimals; with no previous setup nothing is bold.
            tb.FontWeight = (prevSetupData != null && Math.Round(prevSetupData.IntrudeExtrudeValue, 2) != Math.Round(data.IntrudeExtrudeValue, 2)) ? FontWeights.Bold : FontWeights.Regular;
            tb.MouseWheel += Tb_MouseWheel;
            tb.MouseDown += Tb_MouseDown;
            Grid.SetRow(tb, row);
            Grid.SetColumn(tb, 1);
            mainWindow.TableOfMovementsInternalGrid.Children.Add(tb);

            //BuccalLingual progressbar
            if (Math.Round(lastSetupData.TranslationInOutValue, 2) > 0 && mainWindow.Aligner)
            {
                // Same rule as the first bar, applied to the in/out translation in column 2.
                var pb = new ProgressBar();
                pb.Value = data.TranslationInOutValue * 100 / lastSetupData.TranslationInOutValue;
                pb.BorderThickness = new Thickness(0, 0, 0, 0);
                pb.Foreground = new SolidColorBrush(Colors.LightBlue);
                pb.Background = new SolidColorBrush(Colors.Transparent);
                Grid.SetRow(pb, row);
                Grid.SetColumn(pb, 2);
                mainWindow.TableOfMovementsInternalGrid.Children.Add(pb);
            }

            //BuccalLingualValue
            tb = new TextBlock();
            tb.HorizontalAlignment = HorizontalAlignment.Stretch;
            tb.VerticalAlignment = VerticalAlignment.Center;
            tb.Padding = new Thickness(2);
            tb.TextAlignment = TextAlignment.Center;
            tb.FontFamily = new FontFamily("pack://application:,,,/Fonts/#Montserrat");
            tb.FontSize = 13;
            tb.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1f1f1f"));
            tb.Margin = new Thickness(2);
            tb.Text = data.TranslationInOut;
            tb.Tag = (data, data.ToothGalronexVisual.ToothId + "-TranslationInOut");
            tb.FontWeight = (prevSetupData != null && Math.Round(prevSetupData.TranslationInOutValue, 2) != Math.Round(data.TranslationInOutValue, 2)) ? FontWeights.Bold : FontWeights.Regular;
            tb.MouseWheel += Tb_MouseWheel;
            tb.MouseDown += Tb_MouseDown;
            Grid.SetRow(tb, row);
            Grid.SetColumn(tb, 2);
            mainWindow.TableOfMovementsInternalGrid.Children.Add(tb);

            //MesialDistal progressbar
            if (Math.Round(lastSetupData.TranslationMesialDistalValue, 2) > 0 && mainWindow.Aligner)
            {
                var pb = new ProgressBar();
                pb.Value = data.TranslationMesialDistalValue * 100 / lastSetupData.TranslationMesialDistalValue;
                pb.BorderThickness = new Thickness(0, 0, 0, 0);
                pb.Foreground = new SolidColorBrush(Colors.LightBlue);
                pb.Background = new SolidColorBrush(Colors.Transparent);
                Grid.SetRow(pb, row);
                Grid.SetColumn(pb, 3);
                mainWindow.TableOfMovementsInternalGrid.Children.Add(pb);
            }

            //MesialDistalValue
            tb = new TextBlock();
            tb.HorizontalAlignment = HorizontalAlignment.Stretch;
            tb.VerticalAlignment = VerticalAlignment.Center;
            tb.Padding = new Thickness(2);
            tb.TextAlignment = TextAlignment.Center;
            tb.FontFamily = new FontFamily("pack://application:,,,/Fonts/#Montserrat");
            tb.FontSize = 13;
            tb.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1f1f1f"));
            tb.Margin = new Thickness(2);
            tb.Text = data.TranslationMesialDistal;
            tb.Tag = (data, data.ToothGalronexVisual.ToothId + "-TranslationMesialDistal");
            tb.FontWeight = (prevSetupData != null && Math.Round(prevSetupData.TranslationMesialDistalValue, 2) != Math.Round(data.TranslationMesialDistalValue, 2)) ? FontWeights.Bold : FontWeights.Regular;
            tb.MouseWheel += Tb_MouseWheel;
            tb.MouseDown += Tb_MouseDown;
            Grid.SetRow(tb, row);
            Grid.SetColumn(tb, 3);
            mainWindow.TableOfMovementsInternalGrid.Children.Add(tb);

            //Rotation progressbar
            if (Math.Round(lastSetupData.RotationValue, 1) > 0 && mainWindow.Aligner)
            {
                // Rotation, angulation and torque are compared at one decimal instead of two, both
                // for the bar test and for the bold test.
                var pb = new ProgressBar();
                pb.Value = data.RotationValue * 100 / lastSetupData.RotationValue;
                pb.BorderThickness = new Thickness(0, 0, 0, 0);
                pb.Foreground = new SolidColorBrush(Colors.LightBlue);
                pb.Background = new SolidColorBrush(Colors.Transparent);
                Grid.SetRow(pb, row);
                Grid.SetColumn(pb, 4);
                mainWindow.TableOfMovementsInternalGrid.Children.Add(pb);
            }

            //RotationValue
            tb = new TextBlock();
            tb.HorizontalAlignment = HorizontalAlignment.Stretch;
            tb.VerticalAlignment = VerticalAlignment.Center;
            tb.Padding = new Thickness(2);
            tb.TextAlignment = TextAlignment.Center;
            tb.FontFamily = new FontFamily("pack://application:,,,/Fonts/#Montserrat");
            tb.FontSize = 13;
            tb.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1f1f1f"));
            tb.Margin = new Thickness(2);
            tb.Text = data.Rotation;
            tb.Tag = (data, data.ToothGalronexVisual.ToothId + "-Rotation");
            tb.FontWeight = (prevSetupData != null && Math.Round(prevSetupData.RotationValue, 1) != Math.Round(data.RotationValue, 1)) ? FontWeights.Bold : FontWeights.Regular;
            tb.MouseWheel += Tb_MouseWheel;
            tb.MouseDown += Tb_MouseDown;
            Grid.SetRow(tb, row);
            Grid.SetColumn(tb, 4);
            mainWindow.TableOfMovementsInternalGrid.Children.Add(tb);

            //Angulation progressbar
            if (Math.Round(lastSetupData.AngulationValue, 1) > 0 && mainWindow.Aligner)
            {
                var pb = new ProgressBar();
                pb.Value = data.AngulationValue * 100 / lastSetupData.AngulationValue;
                pb.BorderThickness = new Thickness(0, 0, 0, 0);
                pb.Foreground = new SolidColorBrush(Colors.LightBlue);
                pb.Background = new SolidColorBrush(Colors.Transparent);
                Grid.SetRow(pb, row);
                Grid.SetColumn(pb, 5);
                mainWindow.TableOfMovementsInternalGrid.Children.Add(pb);
            }

            //Angulation
            tb = new TextBlock();
            tb.HorizontalAlignment = HorizontalAlignment.Stretch;
            tb.VerticalAlignment = VerticalAlignment.Center;
            tb.Padding = new Thickness(2);
            tb.TextAlignment = TextAlignment.Center;
            tb.FontFamily = new FontFamily("pack://application:,,,/Fonts/#Montserrat");
            tb.FontSize = 13;
            tb.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1f1f1f"));
            tb.Margin = new Thickness(2);
            tb.Text = data.Angulation;
            tb.Tag = (data, data.ToothGalronexVisual.ToothId + "-Angulation");
            tb.FontWeight = (prevSetupData != null && Math.Round(prevSetupData.AngulationValue, 1) != Math.Round(data.AngulationValue, 1)) ? FontWeights.Bold : FontWeights.Regular;
            tb.MouseWheel += Tb_MouseWheel;
            tb.MouseDown += Tb_MouseDown;
            Grid.SetRow(tb, row);
            Grid.SetColumn(tb, 5);
            mainWindow.TableOfMovementsInternalGrid.Children.Add(tb);

            //Inclination
            if (Math.Round(lastSetupData.TorqueValue, 1) > 0 && mainWindow.Aligner)
            {
                var pb = new ProgressBar();
                pb.Value = data.TorqueValue * 100 / lastSetupData.TorqueValue;
                pb.BorderThickness = new Thickness(0, 0, 0, 0);
                pb.Foreground = new SolidColorBrush(Colors.LightBlue);
                pb.Background = new SolidColorBrush(Colors.Transparent);
                Grid.SetRow(pb, row);
                Grid.SetColumn(pb, 6);
                mainWindow.TableOfMovementsInternalGrid.Children.Add(pb);
            }

            //TorqueValue
            tb = new TextBlock();
            tb.HorizontalAlignment = HorizontalAlignment.Stretch;
            tb.VerticalAlignment = VerticalAlignment.Center;
            tb.Padding = new Thickness(2);
            tb.TextAlignment = TextAlignment.Center;
            tb.FontFamily = new FontFamily("pack://application:,,,/Fonts/#Montserrat");
            tb.FontSize = 13;
            tb.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1f1f1f"));
            tb.Margin = new Thickness(2);
            tb.Text = data.Torque;
            tb.Tag = (data, data.ToothGalronexVisual.ToothId + "-Torque");
            tb.FontWeight = (prevSetupData != null && Math.Round(prevSetupData.TorqueValue, 1) != Math.Round(data.TorqueValue, 1)) ? FontWeights.Bold : FontWeights.Regular;
            tb.MouseWheel += Tb_MouseWheel;
            tb.MouseDown += Tb_MouseDown;
            Grid.SetRow(tb, row);
            Grid.SetColumn(tb, 6);
            mainWindow.TableOfMovementsInternalGrid.Children.Add(tb);

            //Getting borders (let selected ones for the end)
            var grayBorders = new List<Border>();
            // Every Border is removed and only those of currently selected teeth are recreated, so
            // any row update also clears the highlight of a tooth deselected elsewhere.
            foreach (var b in mainWindow.TableOfMovementsInternalGrid.Children.OfType<Border>())
            {
                grayBorders.Add(b);
            }
            foreach (var b in grayBorders)
            {
                mainWindow.TableOfMovementsInternalGrid.Children.Remove(b);
            }
            // Selection is read from all tooth visuals; teeth of the other arch find no id cell
            // and get no border.
            foreach (var item in AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.IsSelected))
            {
                var selectedTb = mainWindow.TableOfMovementsInternalGrid.Children.OfType<TextBlock>().FirstOrDefault(p => p.Tag != null && p.Tag is ToothMovementData t && t.ToothGalronexVisual.ToothId == item.ToothId);
                if (selectedTb != null)
                {
                    // SemiBold on the id cell overrides the Regular weight set when the row was
                    // built.
                    selectedTb.FontWeight = FontWeights.SemiBold;
                    var row_number = Grid.GetRow(selectedTb);
                    var border = new Border()
                    {
                        Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#dedede")),
                        CornerRadius = new CornerRadius(10),
                    };
                    Grid.SetRow(border, row_number);
                    Grid.SetColumnSpan(border, 7);
                    // Inserting at index 0 puts the border first in Children, so it renders behind
                    // every cell of the row; a span of 7 covers the id column and the six value
                    // columns.
                    mainWindow.TableOfMovementsInternalGrid.Children.Insert(0, border);
                }
            }
        }
        /// <summary>
        /// Maps the two-letter quadrant prefix to a digit and keeps the rest, e.g. "UR3" gives "13"
        /// and "LL6" gives "36". Any other prefix yields only the remainder, with no digit, and an
        /// id shorter than two characters makes Remove throw.
        /// </summary>
        public string GetEuropeanToothId(string toothId)
        {
            string europeanToothId = toothId.Remove(0, 2);
            switch (toothId.Remove(2))
            {
                case "UR":
                    europeanToothId = "1" + europeanToothId;
                    break;
                case "UL":
                    europeanToothId = "2" + europeanToothId;
                    break;
                case "LR":
                    europeanToothId = "4" + europeanToothId;
                    break;
                case "LL":
                    europeanToothId = "3" + europeanToothId;
                    break;
            }
            return europeanToothId;
        }

        private void Tb_MouseEnter(object sender, MouseEventArgs e)
        {
            // Table gestures do nothing outside edit mode.
            if (!mainWindow.edit_mode)
                return;

            // Holding left Shift while dragging with the left button across id cells adds each
            // entered tooth to the selection; this path only selects and never deselects.
            if (Keyboard.IsKeyDown(Key.LeftShift) && e.LeftButton == MouseButtonState.Pressed)
            {
                // The cast relies on this handler being attached only to id cells, whose Tag is
                // the ToothMovementData.
                var av = ((sender as TextBlock).Tag as ToothMovementData).ToothGalronexVisual;
                av.IsSelected = true;
                av.UpdateTableOfMovements();
                av.Paint();
            }
        }

        private void Tb_MouseDown1(object sender, MouseButtonEventArgs e)
        {
            if (!mainWindow.edit_mode)
                return;

            var av = ((sender as TextBlock).Tag as ToothMovementData).ToothGalronexVisual;
            // A click toggles the tooth's selection; deselecting also removes its manipulator
            // before the visual updates the table and repaints.
            if (av.IsSelected)
            {
                av.IsSelected = false;
                av.RemoveManipulator();
            }
            else
            {
                av.IsSelected = true;
            }
            av.UpdateTableOfMovements();
            av.Paint();
        }


        public void UpdateBarMovementsValues()
        {
            // The query is lazy and runs again for Count and for each First.
            var selectedTeeth = AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.IsSelected);
            if (selectedTeeth.Count() == 1)
            {
                // Movements are measured to the tooth's highest aligner key, about
                // TableOfMovementsRotationCenter; Max throws if the tooth has no aligners.
                var data = selectedTeeth.First().GetToothMovements(selectedTeeth.First().Aligners.Select(p => p.Key).Max(), TableOfMovementsRotationCenter);

                mainWindow.IntrudeExtrudeValTb.Text = data.IntrudeExtrude;
                mainWindow.BuccalLingualValTb.Text = data.TranslationInOut;
                mainWindow.MesialDistalValTb.Text = data.TranslationMesialDistal;
                mainWindow.RotationValTb.Text = data.Rotation;
                mainWindow.AngulationValTb.Text = data.Angulation;
                mainWindow.InclinationValTb.Text = data.Torque;
                mainWindow.IntrudeExtrudeValTb.Visibility = Visibility.Visible;
                mainWindow.BuccalLingualValTb.Visibility = Visibility.Visible;
                mainWindow.MesialDistalValTb.Visibility = Visibility.Visible;
                mainWindow.RotationValTb.Visibility = Visibility.Visible;
                mainWindow.AngulationValTb.Visibility = Visibility.Visible;
                mainWindow.InclinationValTb.Visibility = Visibility.Visible;
            }
            else
            {
                // With none or several teeth selected, the six summary values are hidden; Hidden
                // keeps their layout space, unlike Collapsed.
                mainWindow.IntrudeExtrudeValTb.Visibility = Visibility.Hidden;
                mainWindow.BuccalLingualValTb.Visibility = Visibility.Hidden;
                mainWindow.MesialDistalValTb.Visibility = Visibility.Hidden;
                mainWindow.RotationValTb.Visibility = Visibility.Hidden;
                mainWindow.AngulationValTb.Visibility = Visibility.Hidden;
                mainWindow.InclinationValTb.Visibility = Visibility.Hidden;
            }
        }


        private void Tb_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!mainWindow.edit_mode)
                return;

            // Without left Ctrl, a click toggles a gray mark on the value cell, and the grid takes
            // keyboard focus.
            if (!Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                var tb = (sender as TextBlock);
                if (tb.Background == null)
                    tb.Background = new SolidColorBrush(Colors.LightGray);
                else
                    tb.Background = null;
                mainWindow.TableOfMovementsInternalGrid.Focus();

                // The transfer buttons stay visible while at least one tagged cell has a
                // background, that is, is marked.
                if (mainWindow.TableOfMovementsInternalGrid.Children.OfType<TextBlock>().Where(p => p.Tag != null && p.Background != null).Count() > 0)
                    mainWindow.TransferButtonsGrid.Visibility = Visibility.Visible;
                else
                    mainWindow.TransferButtonsGrid.Visibility = Visibility.Hidden;
            }
            // With left Ctrl, the movement shown in this cell is driven toward zero instead.
            if (Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                var obj = (sender as TextBlock).Tag;
                (ToothMovementData, string) data = ((ToothMovementData, string))obj;
                var avToMove = AllVisuals.OfType<ToothGalronexVisual3D>().FirstOrDefault(p => p.ToothId == data.Item2.Split('-')[0]);
                // At most five passes are made. Each pass re-reads the current movement of that
                // kind, with a null aligner argument, and stops once it rounds to zero at two
                // decimals. Otherwise it moves by the negated amount, or by a tenth of it when the
                // amount's text contains a degree sign, e.g. 3.0° gives -0.3 while a plain 0.40
                // gives -0.40.
                for (int i = 0; i < 5; i++)
                {
                    var beforeMovements = avToMove.GetToothMovements(null, TableOfMovementsRotationCenter);
                    var beforeMovementAmount = GetToothMovementAmount(beforeMovements, data.Item2.Split('-')[1]);
                    if (Math.Round(beforeMovementAmount.Item2, 2) == 0)
                        break;
                    double valueToMove = beforeMovementAmount.Item2 * -1;
                    if (beforeMovementAmount.Item1.Contains("°"))
                        valueToMove = valueToMove / 10;
                    MoveTooth(data.Item2.Split('-')[0], data.Item2.Split('-')[1], valueToMove, true);
                }
                // Aligners are split again once for the moved tooth, after all passes.
                ActualSplitAligners(avToMove, false, false);
            }
        }
    }
}
