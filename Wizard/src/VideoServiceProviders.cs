using System;
using Solvavio.VideoServiceInterface;

namespace Solvavio.VideoServiceProviders
{
	/// <summary>
	/// The video-sharing sites the publish page can upload to, by name.
	/// </summary>
	public static class VideoServiceProviderManager
	{
		/// <summary>
		/// A new service for the named site. "YouTube" is the video site (its stand-in,
		/// stubs/VideoSite, in its configured folder); any other name is unknown.
		/// </summary>
		public static IVideoService CreateVideoService(string name)
		{
			if (name == "YouTube")
				return new VideoSite.VideoService();
			throw new ArgumentException("Unknown video service: " + name);
		}
	}
}
