/*
 * Process-wide mutual exclusion: the event starts signalled, Lock waits and resets it, and Release
 * signals one waiting thread; a second Lock from the same thread blocks.
 */
using System.Threading;

namespace Branelor.Hdf5.FileIO.Helpers
{

   public static  class AccessLock
     {
        static AutoResetEvent autoEvent = new AutoResetEvent(true);
        public static  void Lock ()
           { autoEvent.WaitOne ();
           }
        public static void Release()
          { autoEvent.Set ();
          }
    }

}
