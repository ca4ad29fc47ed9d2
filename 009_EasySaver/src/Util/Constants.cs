using System.Linq;

namespace EasySaver.Util
{
    /// <summary>
    /// This contains functionality which interacts with FeaturesBridge.DLL
    /// </summary>
    static class QBProxy_Internal
    {
        /// <summary>
        /// Imported by entry-point name. The ulong parameter matches the TrackingCodes base type.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("FeaturesBridge.DLL")]
        static public extern void TrackFormObjEvent(ulong code);
    }

    public static class Constants
    {
        /// <summary>
        /// The ulong base type lets codes pass to TrackFormObjEvent without conversion.
        /// </summary>
        public enum TrackingCodes : ulong
        {
            // The enum value gets written on the wire as an integer.
            // If you change a value in this list out from under the Server,
            // you will break their interpretation of analytics data sent
            // from users.  Please contact the Server team first!
            EasySaverLearnMore = 117,
            EasySaverTurnOff = 118,
            EasySaverTurnOn = 119,
            EasySaverSeeMore = 120,
            EasySaverViewCart = 121,
        }
    }
}
