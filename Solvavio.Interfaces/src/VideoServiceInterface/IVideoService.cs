namespace Solvavio.VideoServiceInterface
{
	using System.Windows.Forms;

	/// <summary>
	/// A video-sharing site the publish page uploads to.
	/// </summary>
	public interface IVideoService
	{
		IUploadParameters CreateUploadParameters();

		/// <summary>
		/// Asks for the video's details and the user's sign-in; a cancelled dialog gives a null
		/// username.
		/// </summary>
		void ShowUploadDialog(IWin32Window parent, IUploadParameters upload_params, out string username, out string password);

		/// <summary>Signs in; throws when the site refuses.</summary>
		void Initialise(string username, string password);

		/// <summary>True when Upload reports its progress through the feedback provider.</summary>
		bool IndicatesProgress { get; }

		/// <summary>Uploads the file and returns the address of the stored video.</summary>
		string Upload(string filename, IUploadParameters upload_params, IFeedbackProvider feedback);

		/// <summary>Stops an upload in progress.</summary>
		void Cancel();

		void ShowUserHomePage();
	}

	public interface IUploadParameters
	{
		string Title { get; set; }
		string Description { get; set; }
	}

	public interface IFeedbackProvider
	{
		void Notify(string information);
		void Notify(int percent_complete);
	}
}
