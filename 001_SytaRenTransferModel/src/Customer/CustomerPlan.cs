/*
 * Carries a customer plan as JSON: its id and name, a map from plan features to integer values,
 * and the book bundles the plan includes. Equality and hashing rest on Id alone, so two plans with
 * the same Id count as equal in hash sets and dictionary keys even when their names, features or
 * bundles differ.
 */
using System;
using System.Collections.Generic;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Enum;
using SytaRen.TransferModel.Extensions;
using Newtonsoft.Json;

namespace SytaRen.TransferModel.Customer
{
    public class CustomerPlan : IIdentity
    {
        [JsonProperty(PropertyName = "id")]
        public long Id
        {
            get;
            set;
        }

        [JsonProperty(PropertyName = "name")]
        public string Name
        {
            get;
            set;
        }

        [JsonProperty(PropertyName = "features")]
        public Dictionary<PlanFeature, int> Features
        {
            get;
            set;
        }

        [JsonProperty(PropertyName = "bookBundles")]
        public List<BookBundle> BookBundles
        {
            get;
            set;
        }

        public override bool Equals(object obj)
        {
            return this.IdentityEquals(obj);
        }

        public override int GetHashCode()
        {
            // Hashes the full long Id, so any Id value yields a hash.
            return Id.GetHashCode();
        }
    }
}
