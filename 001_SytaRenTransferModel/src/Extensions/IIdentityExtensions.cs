/*
 * Identity equality: other must be non-null, have exactly the same runtime type, and have the same
 * Id.
 */
using System;

namespace SytaRen.TransferModel.Extensions
{
    public static class IIdentityExtensions
    {
        public static bool IdentityEquals(this IIdentity current, Object other)
        {
            if(other == null) {
                return false;
            }
            if(current.GetType() != other.GetType()) {
                return false;
            }
            return current.Id == ((IIdentity)other).Id;
        }
    }
}
