/*
 * Declares a class whose constructor accepts an integer and performs no other work.
 */
using System.Windows;
using System.Windows.Threading;

namespace FeaturesInterop
{
    class QBFormNavBarViewModelEvents
    {
        public QBFormNavBarViewModelEvents(int type)
        {
        }
    }
}
