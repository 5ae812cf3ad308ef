using System.Collections.Generic;
using System.IO;

namespace Solvavio.WebService
{
	/// <summary>
	/// A clickable area of a splash image and the link it opens. A map file (.spm) holds one area
	/// a line: X, Y, Width, Height and URL, separated by tabs.
	/// </summary>
	public class SplashImageMap
	{
		public int X;
		public int Y;
		public int Width;
		public int Height;
		public string URL;

		public SplashImageMap(int x, int y, int width, int height, string url)
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;
			URL = url;
		}

		public static void Restore(string path, List<SplashImageMap> map)
		{
			map.Clear();
			foreach (string line in File.ReadAllLines(path))
			{
				string[] f = line.Split('\t');
				map.Add(new SplashImageMap(int.Parse(f[0]), int.Parse(f[1]), int.Parse(f[2]), int.Parse(f[3]), f[4]));
			}
		}

		public static void Persist(string path, List<SplashImageMap> map)
		{
			List<string> lines = new List<string>();
			foreach (SplashImageMap m in map)
			{
				lines.Add(string.Join("\t", new string[] { m.X.ToString(), m.Y.ToString(), m.Width.ToString(), m.Height.ToString(), m.URL }));
			}
			File.WriteAllLines(path, lines.ToArray());
		}
	}
}
