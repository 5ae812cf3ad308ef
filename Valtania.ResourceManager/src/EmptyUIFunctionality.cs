namespace Valtania.ResourceManager
{
	/// <summary>
	/// An empty UI function handler. Used for when we dont need any UI specific
	/// functions working with a class
	/// </summary>
	public class EmptyUIFunctionality:UIFunctionality
	{
		/// <summary>
		/// Gives the base class's default behaviour, including tab order correction after
		/// construction.
		/// </summary>
		public EmptyUIFunctionality()
		{
			// Empty for now
		}
	}
}
