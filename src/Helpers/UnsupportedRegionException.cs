using System;

namespace MelraVik.Helpers
{
    /// <summary>
    /// The store refused the install check because the product is not offered in this region.
    /// </summary>
    public class UnsupportedRegionException : Exception
    {
        public UnsupportedRegionException(Exception inner)
            : base("The product is not available in this region", inner)
        {
            HResult = inner.HResult;
        }
    }
}
