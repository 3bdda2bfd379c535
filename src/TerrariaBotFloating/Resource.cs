/*
 * Exposes generated Android resource constants under the app's namespace.
 */
namespace TerrariaBotFloating
{
    public class Resource : global::_Microsoft.Android.Resource.Designer.ResourceConstant
    {
    }
}
