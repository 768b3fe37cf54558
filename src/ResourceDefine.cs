using UnityEngine;
using WebCommu;
namespace ResourceManager
{
    /// <summary>
    /// Values are bit flags, apart from NotDefined.
    /// </summary>
    public enum ProductInfoType
    {
        Product =1,
        ProductCategory=2,
        DemoProduct = 4,
        NotDefined = 0xFF,

    }
    /// <summary>
    /// Powers of two, so types can be combined as a mask.
    /// </summary>
    public enum ResourceType
    {
        TargetBundle = 1,
        ModelBundle = 2,
        DatasetPak = 4,
        /// <summary>
        /// The only type GenTask accepts.
        /// </summary>
        VideoRes =8,
        ImageRes = 16,
    }
    public enum LoadMethod
    {
        FileSystem = 1,
        JARFile = 2,
    }
}
