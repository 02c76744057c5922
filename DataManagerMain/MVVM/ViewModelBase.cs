/*
 * Raises PropertyChanged for bindings. Derived setters call OnChanged with no argument, and the
 * compiler fills in the calling property's name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DataManagerMain.MVVM
{
    /// <summary>
    /// A simple View Model base class.
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnChanged( [CallerMemberName] string propertyName = null )
        {
           // The local copy keeps the null check and the call on the same delegate.
           PropertyChangedEventHandler handler = this.PropertyChanged;
           if( handler != null )
              handler( this, new PropertyChangedEventArgs( propertyName ) );
        }
    }
}
