using System;

namespace Heijden.DNS
{
	/// <summary>
	/// CLASS fields appear in resource records.
	/// </summary>
	internal enum Class : ushort
	{
		/// <summary>
		/// the Internet
		/// </summary>
		IN = 1,

		/// <summary>
		/// the CSNET class (Obsolete - used only for examples in some obsolete RFCs)
		/// </summary>
		CS = 2,

		/// <summary>
		/// the CHAOS class
		/// </summary>
		CH = 3,

		/// <summary>
		/// Hesiod [Dyer 87]
		/// </summary>
		HS = 4
	}

	/// <summary>
	/// Odr of the Class fields
	/// </summary>
	internal enum QClass : ushort
	{
		/// <summary>
		/// the Internet
		/// </summary>
		IN = 1,

		/// <summary>
		/// the CSNET class (Obsolete - used only for examples in some obsolete RFCs)
		/// </summary>
		CS = 2,

		/// <summary>
		/// the CHAOS class
		/// </summary>
		CH = 3,

		/// <summary>
		/// Hesiod [Dyer 87]
		/// </summary>
		HS = 4,

		/// <summary>
		/// Any
		/// </summary>
		ANY = 255
	}

	/// <summary>
	/// Transport selector for DNS queries; Udp is zero, so a default-initialised value means UDP.
	/// </summary>
	internal enum TransportType
	{
		/// <summary>
		/// UDP transport
		/// </summary>
		Udp = 0,
		/// <summary>
		/// TCP transport
		/// </summary>
		Tcp,
	};
}
#pragma warning disable 1591
