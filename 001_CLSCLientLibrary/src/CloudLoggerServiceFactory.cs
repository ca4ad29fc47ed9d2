/*
 * Entry point that builds the HTTP logging service; construction loads the configuration, checks
 * the token and picks the endpoint, and any of these steps can throw.
 */
using CLSCLientLibrary.Interface;


namespace CLSCLientLibrary
{
	public class CloudLoggerServiceFactory
	{
	    public static ICloudLoggingService GetLoggingService(string token, string appname, string appcontext,
	        string configurationFilepath)
	    {
	        // Same as the five-argument overload but adds no extra logger.
	        return GetLoggingService(token, appname, appcontext, configurationFilepath, null);
	    }

	    public static ICloudLoggingService GetLoggingService(string token, string appname, string appcontext,
	        string configurationFilepath, ICLSLogger logger)
	    {
	        if (logger != null)
	        {
	            // The logger joins the shared CLSLogger before construction, so messages from
	            // configuration loading and validation already reach it.
	            CLSLogger.AddLogger(logger);
	        }
	        return new CloudLoggingService(appname, appcontext, token, configurationFilepath, new CLSWebRequest());
	    }
	}
}
