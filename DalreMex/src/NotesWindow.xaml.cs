/*
 * A WPF user control that shows a titled note with a collapsible body and a save button. The
 * constructor starts a 25 ms DispatcherTimer that fades the control in while the mouse is over it
 * and out after it leaves, using the mousein flag that the enter and leave handlers set. The
 * minimize button's icon doubles as the collapsed state: MinimizeBN_Click reads it to hide or show
 * the body, and the Minimized setter and title clicks both go through that handler. CanSave
 * decides whether the text is editable and the save button can appear.
 */
using Newtonsoft.Json;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DalreMex
{
    /// <summary>
    /// Interaction logic for NotesWindow.xaml
    /// </summary>
    public partial class NotesWindow : UserControl
    {
        /// <summary>
        /// Set by the mouse enter and leave handlers and read on every timer tick.
        /// </summary>
        private bool mousein = false;
        /// <summary>
        /// Baseline text for TextTB_TextChanged; the Notes property reads and writes TextTB
        /// directly and leaves this field unchanged.
        /// </summary>
        public string notes = "";
        public NotesWindow()
        {
            InitializeComponent();
             
            //Create timer for opacity
            System.Windows.Threading.DispatcherTimer dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 25);
            dispatcherTimer.Start();
        }

        public string Notes
        {
            get
            {
                return TextTB.Text;
            }
            set
            {
                TextTB.Text = value;
            }
        }

        private string _noteTitle
        {
            get;
            set;
        }
        public string NoteTitle
        {
            get
            {
                return _noteTitle;
            }
            set
            {
                _noteTitle = value;
                TitleTB.Text = value;
            }
        }
        /// <summary>
        /// ChevronCircleDown means the body is collapsed and ChevronCircleUp means it is expanded.
        /// </summary>
        public bool Minimized
        {
            get
            {
                if(MinimizeBN.Icon == FontAwesome.WPF.FontAwesomeIcon.ChevronCircleDown)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            set
            {
                // The opposite icon is set first because MinimizeBN_Click toggles from it:
                // Minimized = true sets Up, then the click hides the body and leaves Down, which
                // the getter reads as true.
                if (value)
                {
                    MinimizeBN.Icon = FontAwesome.WPF.FontAwesomeIcon.ChevronCircleUp;
                }
                else
                {
                    MinimizeBN.Icon = FontAwesome.WPF.FontAwesomeIcon.ChevronCircleDown;
                }
                MinimizeBN_Click(null,null);
            }
        }
        private bool _canSave
        {
            get;
            set;
        }
        public bool CanSave
        {
            get
            {
                return _canSave;
            }
            set
            {
                _canSave = value;
                // When editable, the bottom margin becomes 29 so the text sits clear of the save
                // button; read-only mode shrinks it to 1.
                if (value)
                {
                    SaveBN.Visibility = Visibility.Visible;
                    TextTB.Margin = new Thickness(2,29,2,29);
                    TextRN.Margin = new Thickness(0, 27, 0, -2);
                    TextTB.IsReadOnly = false;
                }
                else
                {
                    SaveBN.Visibility = Visibility.Hidden;
                    TextTB.Margin = new Thickness(2, 29, 2, 1);
                    TextTB.IsReadOnly = true;
                }
            }
        }
        private Brush _noteBackground
        {
            get;
            set;
        }

        /// <summary>
        /// The same brush fills both the title and body rectangles.
        /// </summary>
        public Brush NoteBackground
        {
            get
            {
                return _noteBackground;
            }
            set
            {
                _noteBackground = value;
                TitleRn.Fill = value;
                TextRN.Fill = value;
            }
        }
        private void MinimizeBN_Click(object sender, RoutedEventArgs e)
        {
            if (MinimizeBN.Icon == FontAwesome.WPF.FontAwesomeIcon.ChevronCircleUp)
            {
                //Minimize window
                TextRN.Visibility = Visibility.Hidden;
                TextTB.Visibility = Visibility.Hidden;
                SaveBN.Visibility = Visibility.Hidden;
                MinimizeBN.Icon = FontAwesome.WPF.FontAwesomeIcon.ChevronCircleDown;
            }
            else
            {
                TextRN.Visibility = Visibility.Visible;
                TextTB.Visibility = Visibility.Visible;
                // A read-only note keeps its save button hidden when it is expanded.
                if (CanSave)
                {
                    SaveBN.Visibility = Visibility.Visible;
                }
                MinimizeBN.Icon = FontAwesome.WPF.FontAwesomeIcon.ChevronCircleUp;
            }
        }

        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
            mousein = true;
        }

        private void UserControl_MouseLeave(object sender, MouseEventArgs e)
        {
            mousein = false;
        }
        /// <summary>
        /// Each tick moves opacity by 0.1. Fading out from 1 stops once it is no longer above 0.35,
        /// which is about 0.3 after seven ticks (roughly 175 ms).
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (mousein == true && this.Opacity <1)
            {
                this.Opacity += 0.1;
            }
            else if (mousein == false && this.Opacity > 0.35)
            {
                this.Opacity -= 0.1;
            }
        }

        /// <summary>
        /// Clicking the title toggles collapse, the same as the button.
        /// </summary>
        private void TitleTB_MouseDown(object sender, MouseButtonEventArgs e)
        {
            MinimizeBN_Click(null,null);
        }

        public int CaseID { get; set; }

        private void SaveBN_Click(object sender, RoutedEventArgs e)
        {
        }

        private void TextTB_TextChanged(object sender, TextChangedEventArgs e)
        {
            // A null baseline counts as empty: with notes null, an empty box keeps save disabled,
            // and typing "a" enables it.
            if ((TextTB.Text != notes && notes != null) || (notes == null && TextTB.Text != ""))
            {
                SaveBN.IsEnabled = true;
            }
            else
            {
                SaveBN.IsEnabled = false;
            }
        }
    }
}
