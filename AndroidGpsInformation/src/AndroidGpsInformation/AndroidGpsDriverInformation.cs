/*
 * Supplies fixed identity and licensing metadata for the internal GPS driver; every property
 * returns a constant, so all instances report the same values.
 */
using Brimeto.Ssi;

namespace AndroidGpsInformation
{
	internal class AndroidGpsDriverInformation : IDriverInformation
	{
		public global::System.Guid UniqueId
		{
			get
			{
				// A new Guid is parsed on each read, but always from the same string, so repeated
				// reads compare equal.
				return new global::System.Guid("B2F617B8-1C82-441D-BC5D-8B82344B66E4");
			}
		}

		public string DisplayName
		{
			get
			{
				return "Brimeto Controller GPS";
			}
		}

		public string Version
		{
			get
			{
				return "2020.2.14.20939";
			}
		}

		public string Copyright
		{
			get
			{
				return "Copyright (c) 2020, Brimeto Inc.";
			}
		}

		public string LicenseName
		{
			get
			{
				return "AndroidInternalGPS";
			}
		}

		public AndroidGpsDriverInformation()
		{
		}
	}
}
