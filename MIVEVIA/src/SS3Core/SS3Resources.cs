/*
 * Passes string, image and stream resource lookups to one static ISS3ResourceProvider, which a
 * later registration replaces.
 */
using System;
using System.Drawing;
using System.IO;

namespace SS3Core
{
	public class SS3Resources
        {
		static private ISS3ResourceProvider sm_provider = null;

		static public void RegisterResourceProvider ( ISS3ResourceProvider provider )
		{
			sm_provider = provider;
		}

		static public string GetString ( string id )
		{
			// Without a registered provider, this and GetResourceImage throw a plain Exception
			// rather than returning null.
			if ( sm_provider == null )
			{
				throw new Exception ( "No resource provider" );
			}
			return sm_provider.GetString ( id );
		}

		static public Image GetResourceImage ( string filename )
		{
			if ( sm_provider == null )
			{
				throw new Exception ( "No resource provider" );
			}
			return sm_provider.GetResourceImage ( filename );
		}

		static public Stream GetResourceStream ( string filename )
		{
			return sm_provider.GetResourceStream ( filename );
		}
	}
}
