/*
 * Exposes a splash image, returns a URL string for an x, y position, and signals splash changes.
 */
namespace Solvavio.Interfaces
{
    using System.Drawing;

	public interface ISplashManager
	{
        System.Drawing.Image SplashImage { get; }
        string LookupURL(int x, int y);

        event SplashScreenChangedDelegate SplashScreenChanged;
	}

    public delegate void SplashScreenChangedDelegate();
}
