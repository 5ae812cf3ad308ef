using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Solvavio.VideoServiceInterface;
using Xunit;

/// <summary>The video site's stand-in as the publish page (wizPage7 DoUpload) drives it.</summary>
public class UploadTests
{
	class Feedback : IFeedbackProvider
	{
		public readonly List<int> Percents = new List<int>();
		public Action<int> OnPercent;
		public void Notify(string information) { }
		public void Notify(int percent_complete)
		{
			Percents.Add(percent_complete);
			if (OnPercent != null)
				OnPercent(percent_complete);
		}
	}

	static string TempDir()
	{
		var dir = Path.Combine(Path.GetTempPath(), "UploadTests-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}

	/// <summary>A file of five and a half chunks, and a service on a site in a new folder.</summary>
	static IVideoService Setup(out string dir, out string video, out VideoSite.Site site)
	{
		dir = TempDir();
		video = Path.Combine(dir, "clip.mp4");
		var bytes = new byte[VideoSite.Site.ChunkSize * 11 / 2];
		new Random(7).NextBytes(bytes);
		File.WriteAllBytes(video, bytes);
		site = new VideoSite.Site(Path.Combine(dir, "site"));
		IVideoService service = new VideoSite.VideoService(site);
		service.Initialise("user", "secret");
		return service;
	}

	[Fact]
	public void UploadReportsProgressAndStoresTheVideoOnTheSite()
	{
		var service = Setup(out var dir, out var video, out var site);
		try
		{
			Assert.True(service.IndicatesProgress);
			var upload_params = service.CreateUploadParameters();
			upload_params.Title = "Holiday";
			upload_params.Description = "At the sea";
			var feedback = new Feedback();

			string address = service.Upload(video, upload_params, feedback);

			Assert.Equal(new[] { 18, 36, 54, 72, 90, 100 }, feedback.Percents);
			var stored = new Uri(address).LocalPath;
			Assert.Equal(site.Folder, Path.GetDirectoryName(stored));
			Assert.Equal(File.ReadAllBytes(video), File.ReadAllBytes(stored));
			var featured = site.GetFeaturedVideos(10).Single();
			Assert.Equal("Holiday", featured.Title);
			Assert.Equal("At the sea", featured.Description);
			Assert.Equal(address, featured.Address);
		}
		finally { Directory.Delete(dir, true); }
	}

	[Fact]
	public void CancelFromInsideNotifyStopsTheUploadAndLeavesNoPartialFile()
	{
		var service = Setup(out var dir, out var video, out var site);
		try
		{
			// As cmdCancel_Click does when Notify pumps messages mid-upload.
			var feedback = new Feedback { OnPercent = p => { if (p >= 36) service.Cancel(); } };
			var e = Assert.ThrowsAny<Exception>(() => service.Upload(video, service.CreateUploadParameters(), feedback));

			Assert.Contains("cancelled", e.Message);
			Assert.Equal(new[] { 18, 36 }, feedback.Percents);
			Assert.Empty(Directory.GetFiles(site.Folder));
			Assert.Empty(site.GetFeaturedVideos(10));

			// The next upload on the same service is not cancelled by the earlier Cancel.
			service.Upload(video, service.CreateUploadParameters(), null);
			Assert.Single(site.GetFeaturedVideos(10));
		}
		finally { Directory.Delete(dir, true); }
	}

	[Fact]
	public void InitialiseRefusesAnEmptyUserOrPassword()
	{
		IVideoService service = new VideoSite.VideoService(new VideoSite.Site(Path.Combine(Path.GetTempPath(), "UploadTests-unused")));
		var e = Assert.ThrowsAny<Exception>(() => service.Initialise("user", ""));
		Assert.Contains("password", e.Message);
		Assert.ThrowsAny<Exception>(() => service.Initialise("", "secret"));
		service.Initialise("user", "secret");
	}
}
