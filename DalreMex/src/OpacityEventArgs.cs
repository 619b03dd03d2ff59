/*
 * Event arguments carrying a new opacity value, the arch it targets and a CBCT flag.
 */
using System;
using GarroLix.Tools;

namespace DalreMex
{
    public class OpacityEventArgs : EventArgs
    {
        public double NewValue { get; set; }
        public Arches Arch { get; set; }
        public bool CBCT { get; set; }
    }
}
