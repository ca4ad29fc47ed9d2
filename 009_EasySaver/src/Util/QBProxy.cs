/*
 * Forwards a tracking code to QBProxy_Internal as a ulong and shows any exception's full text in a
 * message box instead of letting it propagate.
 */
using System;

using System.Windows;

namespace EasySaver.Util
{
    //A helper class for EasySaver
    static public class QBProxy
    {
        public static void TrackFormObjEvent(Constants.TrackingCodes code)
        {
            try
            {
                QBProxy_Internal.TrackFormObjEvent((ulong)code);
            }
            catch(Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }
    }
}
