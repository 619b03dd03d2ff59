/*
 * Lets code outside the view model raise a change notification for a named property by passing the
 * name straight on to OnPropertyChanged.
 */
using DalreMex.ALB;
using DalreMex.Aligners;
using DalreMex.AlignerTemplates;
using DalreMex.Fonts;
using DalreMex.Helpers;
using DalreMex.Modeling;
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using GarroLix.Tools;
using GarroLix.Modeling;
using System.Windows.Media;
using System.Security.Cryptography;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using System.Dynamic;
using System.Windows.Documents;
using DalreMex.Extensions;
using g3;
using System.Threading;
using System.Drawing.Imaging;
using System.Drawing;
using Point = System.Windows.Point;
using System.Printing;
using System.Windows.Xps;
using System.Windows.Documents.Serialization;
using System.Windows.Xps.Serialization;
using HelixToolkit.Geometry;
using GarroLix;
using Control = System.Windows.Controls.Control;
using Image = System.Windows.Controls.Image;
using Page = System.Windows.Controls.Page;
using GarroTor;
using System.Timers;
using Timer = System.Timers.Timer;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;

namespace DalreMex
{
    public partial class MainViewModel : Observable, INotifyPropertyChanged
    {
        /// <summary>
        /// The name is passed through as given and is not checked here against the class's
        /// properties, so a misspelt name reaches OnPropertyChanged unchanged.
        /// </summary>
        public void RaisePropertyChanged(string text)
        {
            // Forwarding keeps a single notification path, so whatever OnPropertyChanged does for
            // listeners also happens for calls made through this method.
            OnPropertyChanged(text);
        }
    }
}
