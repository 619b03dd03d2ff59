/*
 * Event arguments that carry one two-dimensional WPF point to their handlers.
 */
using System;
using System.Windows;

namespace DalreMex
{
    public class CapturePointEventsArgs : EventArgs 
    {
        public Point Point { get; set; }
        
    }
}
