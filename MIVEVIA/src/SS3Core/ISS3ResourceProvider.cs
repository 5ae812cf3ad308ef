/*
 * Contract for fetching strings by id, and images or streams by file name.
 */
using System.Drawing;
using System.IO;

namespace SS3Core
{
	public interface ISS3ResourceProvider
	{
		string GetString(string id);
		Image GetResourceImage(string filename);
		Stream GetResourceStream(string filename);
	}
}
