/*
 * Holds one shared instance of each manager interface in static properties, so code that sets an
 * implementation once lets any other code read it.
 */
namespace Solvavio.Interfaces
{
    ///<summary>Glue class for all of our various managers.</summary>
	public class ObjectBroker
	{
		public static Solvavio.Interfaces.ILicenseManager LicenseManager {
			get { return sm_license_manager; }
			set { sm_license_manager = value; }
		}
        /// <summary>
        /// Each of these static fields starts as null, and its property returns null until a value
        /// is assigned.
        /// </summary>
        private static ILicenseManager sm_license_manager = null;

		public static ISplashManager SplashManager {
			get { return sm_splash_manager; }
			set { sm_splash_manager = value; }
		}
        private static ISplashManager sm_splash_manager = null;

		public static IErrorReportingManager ErrorReportingManager {
			get { return sm_error_manager; }
			set { sm_error_manager = value; }
		}
        private static IErrorReportingManager sm_error_manager = null;
	}
}
