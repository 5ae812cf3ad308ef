/*
 * Holds a single string of video file details, which starts empty rather than null.
 */
namespace Solvavio.Interfaces
{
	public class VideoFileInformation
	{
		public string VideoFileInfo
		{
			set
			{
				m_video_file_info = value;
			}
			
			get
			{
				return(m_video_file_info);
			}
		}
		
		private string m_video_file_info = "";
	}
}
