/*
 * Holds one static IProductFeatures provider and passes feature queries on to it. With no provider
 * registered, every flag reads false and ProductIdentifier reads -1.
 */
namespace MIVEVIA.Core
{
	/// <summary>
	/// Identifier for products with additional features
	/// that need advertising by prouct specific plugins
	/// </summary>
	public class ProductFeatures
	{
		static private IProductFeatures sm_provider = null;

		static public void RegisterProvider ( IProductFeatures provider )
		  {
			// A later registration replaces the earlier provider, and registering null restores
			// the defaults.
			sm_provider = provider;
		}

		static public bool nVisage
		{ 
			get 
			{
				bool res = false;
				if (sm_provider != null)
				{
					res = sm_provider.nVisage;
				}
				return res;
			} 
		}

		static public bool CommsHub
		{
			get
			{
				bool res = false;
				if (sm_provider != null)
				{
					res = sm_provider.CommsHub;
				}
				return res;
			}
		}

		static public int ProductIdentifier
		{
			get
			{
				int res = -1;
				if (sm_provider != null)
				{
					res = sm_provider.ProductIdentifier;
				}
				return res;
			}
		}

		static public bool AllowCentralDataStore
		{
			get
			{
				bool res = false;
				if (sm_provider != null)
				{
					res = sm_provider.AllowCentralDataStore;
				}
				return res;
			}
		}
	}
}
