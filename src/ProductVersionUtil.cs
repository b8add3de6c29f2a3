/*
 * Fixed publisher and product names. As constants, they are compiled into each calling assembly,
 * so changing one means rebuilding the callers.
 */
namespace Daldarix.Common.Base.Diagnostics
{
    public static class ProductVersionUtil
    {
        public const string PublisherName = "Daldarix";
        public const string PublisherProductVersionName = "Daldarix Cloud";
        public const string ServicePrefix = "Daldarix";
    }
}
