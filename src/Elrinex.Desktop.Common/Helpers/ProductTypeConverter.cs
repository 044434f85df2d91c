using Elrinex.Desktop.Common.Services;

namespace Elrinex.Desktop.Common.Helpers
{
    /// <summary>
    /// Reads a backend product (model) type by name; anything else is <see cref="ProductType.Unknown"/>.
    /// </summary>
    public class ProductTypeConverter : EnumNameConverter<ProductType>
    {
        /// <summary>
        /// Names the backend sends that match no member read as Unknown instead of failing.
        /// </summary>
        public ProductTypeConverter() : base(ProductType.Unknown)
        {
        }
    }
}
