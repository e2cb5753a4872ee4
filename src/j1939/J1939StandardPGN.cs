using System.Text;

namespace MelveNix.src.j1939
{
	/// <summary>
	/// Different PGN use by a MelveNix
	/// </summary>
	public static class J1939StandardPGN
	{
		/// <summary>
		/// To Configuration PGN option
		/// </summary>
		public static readonly PGN ConfigPGN = new(0, 0, 239, 0);

		/// <summary>
		/// Transport PGN option.
		/// </summary>
		public static readonly PGN TransportPGN = new(0, 1, 51, 0);

		/// <summary>
		/// Use to reed software IDs
		/// </summary>
		public static readonly PGN SoftwareIdPGN = new(0, 0, 254, 218);
	}
}
