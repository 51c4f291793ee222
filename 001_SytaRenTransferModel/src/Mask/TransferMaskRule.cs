using Newtonsoft.Json;

using SytaRen.Utilities;

namespace SytaRen.TransferModel.Mask
{
    public enum TransferMaskRule
    {
        None,

        /// <summary>
        /// Include the property.
        /// </summary>
        Include,

        /// <summary>
        /// Rule for a property whose values are included; unlike IncludeRecursive it has no stated
        /// recursion.
        /// </summary>
        IncludeValues,

        /// <summary>
        /// Exclude the property.
        /// </summary>
        Exclude,

        /// <summary>
        /// Recursively include the property.
        /// </summary>
        IncludeRecursive,

        /// <summary>
        /// Recursive counterpart of skipping; the property and its children are passed over.
        /// </summary>
        SkipRecursive,

        /// <summary>
        /// The property itself is left out, but its children are still visited for rules that
        /// include them.
        /// </summary>
        ExcludedButWorthTraversing,
    }
}
