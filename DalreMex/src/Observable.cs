/*
 * Base class that lets derived classes tell bindings a property changed, by raising
 * PropertyChanged with that property's name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DalreMex
{
    public abstract class Observable : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Called from a property setter with no argument, the compiler passes that setter's
        /// property name.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
