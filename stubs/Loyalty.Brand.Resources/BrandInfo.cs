// Stand-in for the maker's Loyalty.Brand.Resources library (not served by any registry): the product's brand names.
namespace Loyalty.Brand.Resources
{
	public static class BrandInfo
	{
		public const string PosServerProductName = "iikoCard5POS";
	}
}
