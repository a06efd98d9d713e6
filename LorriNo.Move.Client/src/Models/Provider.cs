/*
 * Provider stores a ProviderId. ProviderComparer makes two providers equal by ProviderId alone,
 * ignoring Id, for hashing collections and LINQ set operations.
 */
using System;
using System.Collections.Generic;

namespace LorriNo.Move.Client.Models
{
    public class Provider
    {
        public int Id { get; set; }
        public Guid ProviderId { get; set; }
    }

    public class ProviderComparer : IEqualityComparer<Provider>
    {
        public bool Equals(Provider x, Provider y)
        {
            // The same reference, including two nulls, is equal. One null against one non-null is
            // unequal.
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (x is null || y is null)
            {
                return false;
            }

            if (x.ProviderId == y.ProviderId)
            {
                return true;
            }

            return false;
        }

        public int GetHashCode(Provider obj)
        {
            var result = obj.ProviderId.GetHashCode();

            return result;
        }
    }
}
