/*
 * A planned reading chain: metadata in ChainInfo, settings behind the IPRCSettings interface, and
 * an ordered list of planned readings. The chain's Id is not stored on its own but forwarded to
 * Info.Id, so the id is serialized only once, inside "info". Equality goes through IdentityEquals,
 * and hashing uses that same forwarded Id.
 */
using SytaRen.TransferModel.Extensions;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SytaRen.TransferModel.Planning
{

	/// <summary>
	/// Class for instances in the collection prcs
	/// </summary>
	public class PlannedReadingChain : IIdentity
	{
		[JsonIgnore]
		public long Id { get { return Info.Id; } set { Info.Id = value; } }

		[JsonProperty(PropertyName = "info")]
		public ChainInfo Info { get; set; }

		/// <summary>
		/// Settings for reading chain
		/// </summary>
		[JsonProperty(PropertyName = "settings")]
		public IPRCSettings Settings { get; set; }

		/// <summary>
		/// List with plannedreadings in given chain
		/// </summary>
		[JsonProperty(PropertyName = "prs")]
		public List<PlannedReading> Readings { get; set; }

		public PlannedReadingChain()
		{
			Info = new ChainInfo();
			Readings = new List<PlannedReading>();
		}

		/// <summary>
		/// Only RepeatedReading has defaults: start from the beginning, Amount 3, StartPage 1.
		/// Undefined or any other value returns null, which callers must handle.
		/// </summary>
		public static IPRCSettings GetDefaultSettings(ChainInfo.ChainType chainType)
		{
			switch (chainType)
			{
				case ChainInfo.ChainType.RepeatedReading:
					return new RepeatedRCSettings() { ReadingSettings = new ReadingSettings() { StartRule = ReadingSettings.FromRule.Beginning }, Amount = 3, StartPage = 1 };
				default:
					return null;
			}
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

		public class ChainInfo : IIdentity
		{
			[JsonProperty(PropertyName = "id")]
			public long Id { get; set; }

			[JsonProperty(PropertyName = "type")]
			public ChainType Type { get; set; }

			[JsonProperty(PropertyName = "title")]
			public string Title { get; set; }

			[JsonProperty(PropertyName = "index")]
			public int ChainIndex { get; set; }

			[JsonProperty(PropertyName = "length")]
			public int ChainLength { get; set; }

			/// <summary>
			/// Undefined is 0 and RepeatedReading is 1, and these numbers are what the type field
			/// carries.
			/// </summary>
			public enum ChainType
			{
				Undefined = 0,
				RepeatedReading
			}
		}

		public interface IPRCSettings
		{

			[JsonProperty(PropertyName = "reading")]
			ReadingSettings ReadingSettings { get; set; }

		}
	}
}
