/*
 * Event arguments that carry one text note to their handlers.
 */
using System;

namespace DalreMex
{
    public class NoteEventArgs : EventArgs
    {
        public string Note { get; set; }
    }
}
