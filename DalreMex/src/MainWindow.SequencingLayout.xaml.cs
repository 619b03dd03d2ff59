/*
 * Builds the sequencing panel of the main window. Movement buttons are split into two transparent
 * hover and click halves. Tooth chips can be dragged around TeethOrderGrid, and each tooth gets a
 * row in the right or left movement grid. All of it reads and writes the shared
 * sequencingProtocol, keyed by arch, through its OrderTeeth and OrderMovements collections.
 * Handlers pick the arch from SequencingProtocolLowerBn.IsDefault. Every rebuild of the movement
 * rows calls clearMovementsOrderContainer first and then fillProtocolTeethGridByMovements, so old
 * rows are removed before new ones are added.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

using DalreMex.ControlThemes;
using DalreMex.CustomUIs;
using DalreMex.Modeling;

using GarroLix.Modeling;
using GarroLix.Tools;

namespace DalreMex
{
    public partial class MainWindow : Window
    {
        #region Sequencing
        #region Layout
        //Tack elements onto the sequencing movement options
        void addMovementButton(string name, string tip, int int_row = 0, int int_col = 0)
        {
            // Im sequencing window buttons 
            StackPanel sp = new StackPanel();
            // These two movements are stacked vertically, so their hit halves become top and
            // bottom; every other movement is split into left and right halves.
            sp.Orientation = (name == "SeqtorqueInOutNormal" || name == "SeqintrudeExtrudeNormal") ? Orientation.Vertical : Orientation.Horizontal;
            sp.Name = name;
            sp.Margin = new Thickness(0, 0, 0, 0);
            sp.HorizontalAlignment = HorizontalAlignment.Center;

            // FindResource throws when the key is missing, so every movement name passed here
            // needs a matching Canvas resource.
            Canvas movImage = (Canvas)FindResource(name ?? "");

            ToolTip tt = new ToolTip();
            tt.MaxWidth = 200;
            TextBlock tb = new TextBlock();
            tb.Text = tip;
            tb.FontWeight = FontWeights.Bold;
            tt.Content = tb;

            GalronexToothButton tb0 = new GalronexToothButton();

            tb0.Name = name;
            // Two separate clones are made because one WPF element can have only one visual
            // parent, and the active and inactive slots would otherwise share it.
            tb0.ActiveCanvas = CloneElement(movImage);
            tb0.InactiveCanvas = CloneElement(movImage);
            tb0.ToolTip = tt as object;
            tb0.Style = (Style)FindResource("ToothButtonStyle");
            tb0.VerticalAlignment = VerticalAlignment.Center;
            tb0.IsEnabled = true;
            sp.Children.Add(tb0);

            Border tb1 = new Border();
            // A Transparent brush, unlike a null background, makes the border hit-testable, so it
            // still receives mouse events while drawing nothing.
            tb1.Background = new SolidColorBrush(Colors.Transparent);
            tb1.Tag = "Border 1";
            tb1.Name = name + "Active1";
            tt = new ToolTip();
            tt.MaxWidth = 200;
            tb = new TextBlock();
            tb.Text = _getTipFromName(tb1.Name);
            tb.FontWeight = FontWeights.Bold;
            tt.Content = tb;
            tb1.ToolTip = tt as object;

            if (sp.Orientation == Orientation.Vertical)
            {
                // With a 40 px high canvas, this border is 20 px high and its -40 top margin pulls
                // it back up over the button drawn above it.
                tb1.Height = tb0.ActiveCanvas.Height / 2;
                tb1.Width = tb0.ActiveCanvas.Width;
                tb1.Margin = new Thickness(0, -tb0.ActiveCanvas.Height, 0, 0);
                tb1.VerticalAlignment = VerticalAlignment.Top;
            }
            else
            {
                // With a 40 px wide canvas, this border is 20 px wide and its -40 left margin
                // pulls it back over the left half of the button.
                tb1.Height = tb0.ActiveCanvas.Height;
                tb1.Width = tb0.ActiveCanvas.Width / 2;
                tb1.Margin = new Thickness(-tb0.ActiveCanvas.Width, 0, 0, 0);
                tb1.HorizontalAlignment = HorizontalAlignment.Left;
            }

            sp.Children.Add(tb1);

            Border tb2 = new Border();
            tb2.Background = new SolidColorBrush(Colors.Transparent);
            tb2.Tag = "Border 2";
            tb2.Name = name + "Active2";
            tt = new ToolTip();
            tt.MaxWidth = 200;
            tb = new TextBlock();
            tb.Text = _getTipFromName(tb2.Name);
            tb.FontWeight = FontWeights.Bold;
            tt.Content = tb;
            tb2.ToolTip = tt as object;

            if (sp.Orientation == Orientation.Vertical)
            {
                tb2.Height = tb0.ActiveCanvas.Height / 2;
                tb2.Width = tb0.ActiveCanvas.Width;
                // The offset is one and a half canvas heights. With a 40 px canvas the top margin
                // is -60, which also cancels the space taken by the first half before it.
                tb2.Margin = new Thickness(0, -(tb0.ActiveCanvas.Height / 2 + tb0.ActiveCanvas.Height), 0, 0);
                tb2.VerticalAlignment = VerticalAlignment.Bottom;
            }
            else
            {
                tb2.HorizontalAlignment = HorizontalAlignment.Center;
                tb2.Height = tb0.ActiveCanvas.Height;
                tb2.Width = tb0.ActiveCanvas.Width / 2;
                // As in the vertical branch, a 40 px width gives a -60 left margin.
                tb2.Margin = new Thickness(-(tb0.ActiveCanvas.Width / 2 + tb0.ActiveCanvas.Width), 0, 0, 0);
                tb2.HorizontalAlignment = HorizontalAlignment.Right;
            }

            sp.Children.Add(tb2);

            // Each hover swaps only child 0 for a fresh clone of the highlighted image. The two
            // borders at indices 1 and 2 never move, so the halves stay in place.
            sp.Children[1].MouseEnter += (sender, e) =>
            {
                movImage = (Canvas)FindResource(name + "Active1");
                sp.Children.Remove(sp.Children[0]);
                sp.Children.Insert(0, CloneElement(movImage));
            };

            sp.Children[1].MouseLeave += (sender, e) =>
            {
                // Leaving a half restores a clone of the base image under the same key used at
                // creation.
                movImage = (Canvas)FindResource(name ?? "");
                sp.Children.Remove(sp.Children[0]);
                sp.Children.Insert(0, CloneElement(movImage));
            };

            sp.Children[1].MouseLeftButtonDown += (sender, e) =>
            {
                // The sender here is the border itself, so the click handler receives a name
                // ending in Active1 or Active2. Those are the keys that _getTipFromName and
                // _getMovementTypeFromName accept.
                movementBtn_Click(sender, e);
            };

            sp.Children[2].MouseEnter += (sender, e) =>
            {
                movImage = (Canvas)FindResource(name + "Active2");
                sp.Children.Remove(sp.Children[0]);
                sp.Children.Insert(0, CloneElement(movImage));
            };

            sp.Children[2].MouseLeave += (sender, e) =>
            {
                movImage = (Canvas)FindResource(name ?? "");
                sp.Children.Remove(sp.Children[0]);
                sp.Children.Insert(0, CloneElement(movImage));
            };

            // This half uses the tunnelling Preview event, so it fires before any bubbling
            // MouseLeftButtonDown handler on the same element.
            sp.Children[2].PreviewMouseLeftButtonDown += (sender, e) =>
            {
                movementBtn_Click(sender, e);
            };

            // With the default arguments, the panel is placed in row 0, column 0 of
            // MovCollectionGrid.
            Grid.SetRow(sp, int_row);
            Grid.SetColumn(sp, int_col);
            MovCollectionGrid.Children.Add(sp);
        }

        /// <summary>
        /// Maps a border name to its tooltip text, for example SeqtorqueInOutNormalActive1 gives
        /// Torque Out. Names without a case get the default branch, so their tooltip has no text.
        /// </summary>
        string _getTipFromName(string name)
        {
            switch (name)
            {
                case "SeqmesialDistalNormalActive1":
                    return "Distal";
                case "SeqmesialDistalNormalActive2":
                    return "Mesial";
                case "SeqintrudeExtrudeNormalActive1":
                    return "Intrude";
                case "SeqintrudeExtrudeNormalActive2":
                    return "Extrude";
                case "SeqinOutNormalActive1":
                    return "In";
                case "SeqinOutNormalActive2":
                    return "Out";
                case "SeqrotateDistalMesialNormalActive1":
                    return "Rotate Distal";
                case "SeqrotateDistalMesialNormalActive2":
                    return "Rotate Mesial";
                case "SeqangulationLeftRightNormalActive1":
                    return "Crown Tip Mesial";
                case "SeqangulationLeftRightNormalActive2":
                    return "Crown Tip Distal";
                case "SeqtorqueInOutNormalActive1":
                    return "Torque Out";
                case "SeqtorqueInOutNormalActive2":
                    return "Torque In";
                default:
                    return "";
            }
        }

        /// <summary>
        /// This uses the same keys as _getTipFromName, so adding a movement means adding a case to
        /// both; unknown names give Directions.None.
        /// </summary>
        Directions _getMovementTypeFromName(string name)
        {
            // The direction does not always match the tooltip wording. For example,
            // SeqinOutNormalActive1 shows In but returns Lingual, and SeqinOutNormalActive2 shows
            // Out but returns Buccal.
            switch (name)
            {
                case "SeqmesialDistalNormalActive1":
                    return Directions.Distal;
                case "SeqmesialDistalNormalActive2":
                    return Directions.Mesial;
                case "SeqintrudeExtrudeNormalActive1":
                    return Directions.Intrude;
                case "SeqintrudeExtrudeNormalActive2":
                    return Directions.Extrude;
                case "SeqinOutNormalActive1":
                    return Directions.Lingual;
                case "SeqinOutNormalActive2":
                    return Directions.Buccal;
                case "SeqrotateDistalMesialNormalActive1":
                    return Directions.Rot_Distal;
                case "SeqrotateDistalMesialNormalActive2":
                    return Directions.Rot_Mesial;
                case "SeqangulationLeftRightNormalActive1":
                    return Directions.Tip_Mesial;
                case "SeqangulationLeftRightNormalActive2":
                    return Directions.Tip_Distal;
                case "SeqtorqueInOutNormalActive1":
                    return Directions.Torque_Out;
                case "SeqtorqueInOutNormalActive2":
                    return Directions.Torque_In;
                default:
                    return Directions.None;
            }
        }



        /// <summary>
        /// Empties both tooth pick grids, the ordering grid and the movement grid.
        /// </summary>
        void clearTeethContainer()
        {
            TeethCollectionGrid.Children.Clear();
            TeethCollectionGridMov.Children.Clear();
        }

        void clearTeethOrderContainer()
        {
            TeethOrderGrid.Children.Clear();
        }

        /// <summary>
        /// Both branches clear the right and left movement rows. The only difference is that the
        /// auxiliary order grids are shown when the arch has no movements and collapsed when it has
        /// some.
        /// </summary>
        void clearMovementsOrderContainer(Arches arch = Arches.Upper)
        {
            if (sequencingProtocol[arch].OrderMovements.Count == 0)
            {
                RigthMovementGrid.Children.Clear();
                LeftMovementGrid.Children.Clear();
                AuxRigthMovOrderGrid.Visibility = Visibility.Visible;
                AuxLeftMovOrderGrid.Visibility = Visibility.Visible;
            }
            else
            {
                RigthMovementGrid.Children.Clear();
                LeftMovementGrid.Children.Clear();
                AuxRigthMovOrderGrid.Visibility = Visibility.Collapsed;
                AuxLeftMovOrderGrid.Visibility = Visibility.Collapsed;
            }
        }

        void addToothBtn_Click(object sender, RoutedEventArgs e)
        {
            // The lower arch is chosen only when the lower protocol button is the default one; in
            // every other case the upper arch is used.
            Arches arch = (SequencingProtocolLowerBn.IsDefault) ? Arches.Lower : Arches.Upper;
            Button bn = sender as Button;
            if (bn != null)
            {
                // OrderTeeth is searched by value, so a tooth already placed is not added a second
                // time.
                if (!sequencingProtocol[arch].OrderTeeth.ContainsValue(bn.Name))
                    AddTooth2Protocol(bn.Name, arch);
            }
        }

        void addToothMovBtn_Click(object sender, RoutedEventArgs e)
        {
            Arches arch = (SequencingProtocolLowerBn.IsDefault) ? Arches.Lower : Arches.Upper;
            Button bn = sender as Button;
            // ContainTooth returns -1 for a tooth not yet in OrderMovements, so movement data is
            // added at most once per tooth. The grid is rebuilt in both cases.
            if (sequencingProtocol[arch].ContainTooth(bn.Name) == -1)
            {
                sequencingProtocol[arch].addMovData(bn.Name);
            }
            clearMovementsOrderContainer(arch);
            fillProtocolTeethGridByMovements(arch);
        }

        //Tack elements on to the sequnceing groupbox
        void AddTooth2Protocol(string name, Arches arch, int row = -1, int col = -1, bool update = true)
        {
            ToothGalronexVisual3D tav3d = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.ParentTheModel.Arch == arch).Where(p => p.ToothId == name).FirstOrDefault();

            StackPanel sp = new StackPanel();
            sp.Orientation = Orientation.Vertical;
            sp.Height = 45;
            sp.Width = 26;
            sp.Name = name;
            sp.Margin = new Thickness(0, 0, 0, 0);
            sp.VerticalAlignment = VerticalAlignment.Center;
            sp.HorizontalAlignment = HorizontalAlignment.Center;

            // The chip image comes from the resource named after the tooth plus Active, cloned so
            // the shared resource is not reparented.
            Canvas movImage = CloneElement((Canvas)FindResource(name + "Active"));
            TranslateTransform tr = new TranslateTransform(0, 0);
            // Lower arch images are shifted 6 px down; upper arch images are not moved.
            if (arch == Arches.Lower)
                tr = new TranslateTransform(0, 6);
            movImage.RenderTransform = tr;
            movImage.HorizontalAlignment = HorizontalAlignment.Center;

            sp.Children.Add(movImage);

            // The label is child 1 of the panel, which the hover handlers below cast to TextBlock.
            TextBlock tb = new TextBlock() { Name = name + "Tb", Text = name, FontSize = 10, Margin = new Thickness(0, 0, 0, 0), Padding = new Thickness(0, 0, 0, 0) };
            sp.Children.Add(tb);

            // A row and column both of -1 ask OrderTeeth for a free cell. If getFreeSpace gives -1
            // for either coordinate, the chip is neither shown nor recorded.
            if (row == -1 && col == -1)
            {
                var fs = sequencingProtocol[arch].OrderTeeth.getFreeSpace();
                row = fs.Item1;
                col = fs.Item2;
            }

            if (row != -1 && col != -1)
            {
                Grid.SetRow(sp, row);
                Grid.SetColumn(sp, col);
                TeethOrderGrid.Children.Add(sp);

                sp.MouseEnter += (sender, e) =>
                {
                    TextBlock textBlock = (TextBlock)((StackPanel)sender).Children[1];
                    textBlock.Foreground = new SolidColorBrush(Colors.DarkBlue);
                    textBlock.FontWeight = FontWeights.Bold;
                };

                sp.MouseLeave += (sender, e) =>
                {
                    TextBlock textBlock = (TextBlock)((StackPanel)sender).Children[1];
                    textBlock.Foreground = new SolidColorBrush(Colors.Black);
                    textBlock.FontWeight = FontWeights.Regular;
                };

                sp.PreviewMouseLeftButtonDown += (sender, e) =>
                {
                    // Stores the grab point inside the panel so the drag moves by pointer travel
                    // rather than jumping. It also saves the starting cell in old_row and old_col.
                    this.mouseOffset = Mouse.GetPosition((sp));
                    sp.CaptureMouse();

                    this.old_row = Grid.GetRow(sp);
                    this.old_col = Grid.GetColumn(sp);
                };

                sp.PreviewKeyDown += (sender, e) =>
                {
                    // Holding Alt cancels a drag: the offset margin is reset and the mouse capture
                    // is released.
                    if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
                    {
                        sp.Margin = new Thickness(0, 0, 0, 0);
                        sp.ReleaseMouseCapture();
                    }
                };

                sp.PreviewMouseMove += (sender, e) =>
                {
                    if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
                    {
                        sp.Margin = new Thickness(0, 0, 0, 0);
                        sp.ReleaseMouseCapture();
                    }
                    else
                    {
                        if (sp.IsMouseCaptured)
                        {
                            Point p = Mouse.GetPosition(sp);
                            p.Offset(-mouseOffset.X, -mouseOffset.Y);

                            // Moving the pointer 5 px right adds 5 to Left and takes 5 from Right.
                            // The panel shifts without changing its size inside its grid cell.
                            sp.Margin = new Thickness(
                                                sp.Margin.Left + p.X,
                                                sp.Margin.Top + p.Y,
                                                sp.Margin.Right - p.X,
                                                sp.Margin.Bottom - p.Y);

                            // Called on every captured move with the grid and the dragged panel.
                            this.getPosition(TeethOrderGrid, sp);
                        }
                    }
                };

                sp.PreviewMouseLeftButtonUp += (sender, e) =>
                {
                    // Alt plus release deletes the tooth: it is removed from OrderTeeth by name
                    // and its panel is taken off the grid. A plain release drops the capture and
                    // hands the panel to updateTeethPosition.
                    if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
                    {
                        sp.Margin = new Thickness(0, 0, 0, 0);
                        sequencingProtocol[arch].OrderTeeth.remove(sp.Name);
                        TeethOrderGrid.Children.Remove(sp);
                    }
                    else
                    {
                        sp.ReleaseMouseCapture();
                        updateTeethPosition(sp);
                    }
                };

                // With update false only the UI is built, and OrderTeeth is left unchanged.
                if (update)
                    sequencingProtocol[arch].OrderTeeth.add(row, col, name);
            }
            // Runs whether or not the chip found a cell.
            update_maxdistance_data();
        }

        void fillProtocolTeethGridByMovements(Arches arch)
        {
            // An arch missing from sequencingProtocol leaves the grids untouched.
            if (sequencingProtocol.ContainsKey(arch))
            {
                int indexR = 0;
                int indexL = 0;

                IEnumerable<SequencingMovementData> rigthMovement;
                IEnumerable<SequencingMovementData> leftMovement;

                if (arch == Arches.Upper)
                {
                    // Upper arch rows are split by whether the tooth ID contains R or L; lower
                    // arch rows by whether it contains LR or LL.
                    rigthMovement = sequencingProtocol[arch].OrderMovements.Where(p => p.ToothID.Contains("R"));
                    leftMovement = sequencingProtocol[arch].OrderMovements.Where(p => p.ToothID.Contains("L"));
                }
                else
                {
                    rigthMovement = sequencingProtocol[arch].OrderMovements.Where(p => p.ToothID.Contains("LR"));
                    leftMovement = sequencingProtocol[arch].OrderMovements.Where(p => p.ToothID.Contains("LL"));
                }

                foreach (SequencingMovementData mov in rigthMovement)
                {
                    // index is the position in the full OrderMovements list, while indexR counts
                    // rows on one side. For movements [A right, B left, C right], C gets row 1 but
                    // index 2.
                    int index = sequencingProtocol[arch].OrderMovements.IndexOf(mov);
                    fillGridByMovements(arch, 0, indexR++, mov.ToothID, index, mov.isActive, mov.Movements);
                }

                foreach (SequencingMovementData mov in leftMovement)
                {
                    int index = sequencingProtocol[arch].OrderMovements.IndexOf(mov);
                    fillGridByMovements(arch, 1, indexL++, mov.ToothID, index, mov.isActive, mov.Movements);
                }
            }
        }

        void fillGridByMovements(Arches arch, int index_grid, int index_row, string tId, int index_mov, bool is_active, GalronexOrderedStringDictionary movements)
        {
            // The visual is looked up by tooth ID alone, with no arch filter. When none is found,
            // the tooth button is disabled and the arch argument is used when adding movements.
            ToothGalronexVisual3D tav3d = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.ToothId == tId).FirstOrDefault();

            TextBlock tb = new TextBlock();
            tb.Text = tId;
            tb.FontWeight = FontWeights.Bold;
            tb.VerticalAlignment = VerticalAlignment.Center;
            tb.HorizontalAlignment = HorizontalAlignment.Center;

            if (arch == Arches.Upper)
                tb.Margin = new Thickness(0, 0, 0, 0);
            else
                tb.Margin = new Thickness(0, 0, 0, 0);

            // Each tooth takes one row: the label in column 0, the toggle button in column 1 and
            // the six-cell movement grid in column 2.
            Grid.SetRow(tb, index_row);
            Grid.SetColumn(tb, 0);

            if (index_grid == 0)
                RigthMovementGrid.Children.Add(tb);
            else
                LeftMovementGrid.Children.Add(tb);

            GalronexToolBarCanvasButton tbb = new GalronexToolBarCanvasButton();
            // The Button_ prefix is 7 characters long; ProtocolToothBtn_Click strips exactly 7
            // characters to get the tooth ID back.
            tbb.Name = "Button_" + tId;
            tbb.HorizontalAlignment = HorizontalAlignment.Center;
            tbb.HorizontalContentAlignment = HorizontalAlignment.Center;

            // All four resources must exist, since FindResource throws for a missing key.
            Canvas activeMoveCanvas = (Canvas)FindResource(tId + "Active");
            Canvas inactiveMoveCanvas = (Canvas)FindResource(tId + "Inactive");
            Canvas disableMoveCanvas = (Canvas)FindResource(tId + "Disabled");
            Canvas pressedMoveCanvas = (Canvas)FindResource(tId + "Pressed");

            // The checked state uses the Pressed image and the unchecked state the Disabled image.
            // IsChecked starts from the stored isActive flag.
            tbb.ActiveCanvas = CloneElement(pressedMoveCanvas);
            tbb.InactiveCanvas = CloneElement(disableMoveCanvas);
            tbb.IsChecked = is_active;
            tbb.Style = (Style)FindResource("GalronexToolBarCanvasButtonStyle");
            tbb.VerticalAlignment = VerticalAlignment.Stretch;
            tbb.HorizontalAlignment = HorizontalAlignment.Stretch;
            tbb.Click += ProtocolToothBtn_Click;
            tbb.Margin = new Thickness(0, 0, 0, 0);
            tbb.IsEnabled = (tav3d == null) ? false : true;

            Grid.SetRow(tbb, index_row);
            Grid.SetColumn(tbb, 1);

            if (index_grid == 0)
                RigthMovementGrid.Children.Add(tbb);
            else
                LeftMovementGrid.Children.Add(tbb);

            // Six equal star columns in one 40 px row form the slots into which the tooth's
            // movements are placed.
            Grid grid = new Grid();
            grid.Name = "Grid_" + tId;
            ColumnDefinition cd1 = new ColumnDefinition();
            cd1.Width = new GridLength(1, GridUnitType.Star);

            ColumnDefinition cd2 = new ColumnDefinition();
            cd2.Width = new GridLength(1, GridUnitType.Star);

            ColumnDefinition cd3 = new ColumnDefinition();
            cd3.Width = new GridLength(1, GridUnitType.Star);

            ColumnDefinition cd4 = new ColumnDefinition();
            cd4.Width = new GridLength(1, GridUnitType.Star);

            ColumnDefinition cd5 = new ColumnDefinition();
            cd5.Width = new GridLength(1, GridUnitType.Star);

            ColumnDefinition cd6 = new ColumnDefinition();
            cd6.Width = new GridLength(1, GridUnitType.Star);

            grid.ColumnDefinitions.Add(cd1);
            grid.ColumnDefinitions.Add(cd2);
            grid.ColumnDefinitions.Add(cd3);
            grid.ColumnDefinitions.Add(cd4);
            grid.ColumnDefinitions.Add(cd5);
            grid.ColumnDefinitions.Add(cd6);

            RowDefinition rd1 = new RowDefinition();
            rd1.Height = new GridLength(40, GridUnitType.Pixel);

            grid.RowDefinitions.Add(rd1);

            grid.ShowGridLines = true;

            grid.Margin = new Thickness(0, 0, 0, 0);
            grid.VerticalAlignment = VerticalAlignment.Center;


            Grid.SetRow(grid, index_row);
            Grid.SetColumn(grid, 2);
            if (index_grid == 0)
                RigthMovementGrid.Children.Add(grid);
            else
                LeftMovementGrid.Children.Add(grid);

            foreach (KeyValuePair<int, string> mov in movements)
            {
                int i = 0;
                int j = 0;
                (j, i) = movements.degenerateKey(mov.Key);
                if (i != -1 && j != -1)
                {
                    // The arch comes from the tooth visual's model when one exists, otherwise from
                    // the arch argument.
                    AddMov2Protocol(index_mov, tId, mov.Value, tav3d?.ParentTheModel.Arch ?? arch, j, i, false);
                }
            }
        }

        void ProtocolToothBtn_Click(object sender, RoutedEventArgs e)
        {
            Arches arch = (SequencingProtocolLowerBn.IsDefault) ? Arches.Lower : Arches.Upper;
            GalronexToolBarCanvasButton btn = sender as GalronexToolBarCanvasButton;
            if (btn != null)
            {
                // Removing the 7-character Button_ prefix recovers the tooth ID used as the lookup
                // key.
                string tid = btn.Name.Remove(0, 7);
                int index = sequencingProtocol[arch].ContainTooth(tid);
                if (index != -1)
                {
                    // Alt-click removes the tooth's whole entry from OrderMovements and rebuilds
                    // the rows, so the indices of later entries shift down.
                    if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
                    {
                        sequencingProtocol[arch].OrderMovements.RemoveAt(index);
                        clearMovementsOrderContainer(arch);
                        fillProtocolTeethGridByMovements(arch);
                    }
                    else
                    {
                        // A plain click flips isActive, mirrors it on the button, and tells
                        // fillDataFromActiveTeeth whether at least one tooth of this arch is still
                        // active.
                        sequencingProtocol[arch].OrderMovements[index].isActive = !sequencingProtocol[arch].OrderMovements[index].isActive;
                        btn.IsChecked = sequencingProtocol[arch].OrderMovements[index].isActive;
                        fillDataFromActiveTeeth(sequencingProtocol[arch].OrderMovements.Any(p => p.isActive));
                    }
                }
            }
        }
        #endregion
        #endregion
    }
}
