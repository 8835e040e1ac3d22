using System;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace Mivanix.EslControl
{
	/// <summary>
	/// This class allows a string to be assigned as an MAC address into a datatype 
	/// of a ulong with all of the necessary validation logic included. It has methods 
	/// that allow the MAC to be copied out into a byte array and it also has a ToString
	/// method that will output the converted format "A0000XXX" or "B0XXXXXX". If the MAC
	/// is not either a 64-bit format of "00124B000XXXXXXX"  or "3889DC000XXXXXXX" then it
	/// will convert it to the string "CXXXXXX". Because it is stored naturally as a long
	/// it makes it easy to do comparisons and the implicit equivalencies to see whether 
	/// two of these are equivalent given the amount of formatting possibilities and flavours
	/// of a MAC Address.
	/// </summary>
	[Serializable]
	public class MAC_Address
	{
		/// <summary>
		/// Holds the 64-bit form. Zero means nothing could be parsed.
		/// </summary>
		private ulong _MAC = 0;

		public MAC_Address()
		{
		}

		public MAC_Address(ulong mac)
		{
			_MAC = mac;
		}

		/// <summary>
		/// Reads 8 bytes, most significant first. If data is null or has fewer than 8 bytes from
		/// offset, the value stays 0.
		/// </summary>
		public MAC_Address(byte[] data, int offset)
		{
			StringBuilder MAC = new StringBuilder(8);

			if (data != null && !((data.Length - offset) < 8))
			{
				for (int i = 0; i < 8; i++)
				{
					MAC.AppendFormat("{0:x2}", data[i + offset]);
				}
				_MAC = ulong.Parse(MAC.ToString(), System.Globalization.NumberStyles.HexNumber);
			}		
		}

		public MAC_Address(byte[] data, int offset, int size)
		{
			StringBuilder MAC = new StringBuilder(8);

			if (data != null)
			{
				if (size == 8)  // Manchester Data format
				{
					for (int i = 0; i < 8; i++)
					{
						MAC.AppendFormat("{0:x2}", data[i + offset]);
					}
				}
				else  // AP2500 and ET350 format
				{
					// The 6-byte form gets two zero bytes inserted after its third byte. For
					// example, 00 12 4B 12 34 56 becomes 0x00124B0000123456.
					MAC.AppendFormat("{0:x2}", data[offset]);
					MAC.AppendFormat("{0:x2}", data[1 + offset]);
					MAC.AppendFormat("{0:x2}", data[2 + offset]);
					MAC.AppendFormat("0000");
					MAC.AppendFormat("{0:x2}", data[3 + offset]);
					MAC.AppendFormat("{0:x2}", data[4 + offset]);
					MAC.AppendFormat("{0:x2}", data[5 + offset]);
				}
				_MAC = ulong.Parse(MAC.ToString(), System.Globalization.NumberStyles.HexNumber);
			}
		}

		/// <summary>
		/// For colon or dash input it inserts the two zero bytes after the third group, then
		/// removes the delimiters. For example, "00:12:4B:12:34:56" becomes "00124B0000123456".
		/// Dotted input only has its dots removed.
		/// </summary>
		internal string Compress(string data)
		{
			string[] DataArray = null;
			if (data.Length >= 10)
			{
				if (data.Contains(":"))
				{
					// Groups given with one digit get their leading zero first.
					data = string.Join(":", data.Split(':').Select(g => g.PadLeft(2, '0')));
					data = data.Substring(0, 9) + "00:00:" + data.Substring(9);
					DataArray = data.Split(':');

				}
				else if (data.Contains("-"))
				{
					data = string.Join("-", data.Split('-').Select(g => g.PadLeft(2, '0')));
					data = data.Substring(0, 9) + "00-00-" + data.Substring(9);
					DataArray = data.Split('-');
				}
				else if (data.Contains("."))
				{
					DataArray = data.Split('.');
				}
			}
			//
			// Assemble the final result if it was necessary to split the data
			//
			if (DataArray != null)
			{
				data = null;

				foreach (string s in DataArray)
				{
					data += s;
				}
			}
			return data;
		}

		public MAC_Address(string Input)
		{
			try
			{
				string Hex = null;

				if (Input == null)
					return;
				//
				// Reformat, this allows the MAC passed to have decimal point, colon or dash delimiters
				// or not to have any. if no delimiter is passed in then the MAC address must have 
				// the leading zeros already, since there will be no way to determine what the intended MAC 
				// is.
				Input = Compress(Input).ToUpper();
				//
				// If we have the correct number of chars then process the input
				//
				if (Input.Length == 12)
				{
					Hex = Input.Substring(0, 6) + "0000" + Input.Substring(6);
				}
				else
				{
					if (Input.Length == 16)
					{
						Hex = Input;
					}
					else if (Input.Length == 11 || Input.Length == 8)
					{
						if (Input[0] == 'A')
							Hex = "00124B" + (Input.Length == 8 ? "000" : "") + Input.Substring(1);
						else if (Input[0] == 'B')
							Hex = "3889DC" + (Input.Length == 8 ? "000" : "") + Input.Substring(1);
					}
				}

				if (Hex == null)
					return;

				// If parsing fails, the value is set to 0.
				ulong.TryParse(Hex, System.Globalization.NumberStyles.HexNumber,
					System.Globalization.CultureInfo.InvariantCulture, out _MAC);

			}
			catch
			{
				Trace.WriteLine("Invalid MAC address: " + Input);
			}
		}

		public ulong Int64
		{
			get
			{
				return _MAC;
			}
			set
			{
				_MAC = value;
			}
		}

		public override string ToString()
		{
			// B prints the low 28 bits as 7 digits, A prints the low 40 bits as 10 digits, and any
			// other prefix is printed with C.
			if (_MAC >> 40 == 0x3889DC)
				return string.Format("B{0:x07}", _MAC & 0x0fffffff).ToUpper();
			else if (_MAC >> 40 == 0x124B)
				return string.Format("A{0:x10}", _MAC & 0xffffffffff).ToUpper();
			else
				return string.Format("C{0:x07}", _MAC & 0x0fffffff).ToUpper();
		}

		public string ToLongString()
		{
			return string.Format("{0:x016}", _MAC).ToUpper();
		}

		/// <summary>
		/// Prints 11 characters, the same length as the short form the string constructor accepts.
		/// </summary>
		public string ToMediumString()
		{
			if (_MAC >> 40 == 0x3889DC)
				return string.Format("B000{0:x07}", _MAC & 0x0fffffff).ToUpper();
			else if (_MAC >> 40 == 0x124B)
				return string.Format("A{0:x10}", _MAC & 0xffffffffff).ToUpper();
			else
				return string.Format("C000{0:x07}", _MAC & 0x0fffffff).ToUpper();
		}

		public bool IsValid
		{
			get
			{
				// Accepts four prefixes, but ToString knows only two of them, so the others print
				// with C.
				return _MAC >> 40 == 0x3889dc || _MAC >> 40 == 0x124B ||
					   _MAC >> 40 == 0x126A || _MAC >> 40 == 0x1AB6;
			}
		}

		public bool Equals(MAC_Address mac)
		{
			return Int64 == mac.Int64;
		}

		public string ToHex48String()
		{
			// Leaves out the two bytes at bits 16 to 39 that were inserted. For example,
			// 0x00124B0000123456 prints as "00.12.4B.12.34.56".
			return string.Format("{0:x02}.{1:x02}.{2:x02}.{3:x02}.{4:x02}.{5:x02}", _MAC >> 56 & 0xff,
								_MAC >> 48 & 0xff, _MAC >> 40 & 0xff, _MAC >> 16 & 0xff,
								_MAC >> 8 & 0xff, _MAC & 0xff).ToUpper(); ;
		}

		internal void CopyTo(byte[] b, int offset)
		{
			// Writes 8 bytes, most significant first, or the same 6 bytes as ToHex48String. For
			// any other remaining length it writes nothing.
			if (((b.Length - offset) >= 8))
			{
				int i = 7 + offset;
				b[i--] = (byte)(_MAC);
				b[i--] = (byte)(_MAC >> 8);

				b[i--] = (byte)(_MAC >> 16);
				b[i--] = (byte)(_MAC >> 24);

				b[i--] = (byte)(_MAC >> 32);
				b[i--] = (byte)(_MAC >> 40);

				b[i--] = (byte)(_MAC >> 48);
				b[i--] = (byte)(_MAC >> 56);
				return;
			}
			//
			// this will be the situation where prior to the 8 byte manchester val 
			// being changed, there will have been a debug mechanism inserted that 
			// then makes the call to this method only 6 bytes
			//
			if ((b.Length - offset) == 6)
			{
				int i = offset;
				b[i++] = (byte)(_MAC >> 56);
				b[i++] = (byte)(_MAC >> 48);

				b[i++] = (byte)(_MAC >> 40);
				b[i++] = (byte)(_MAC >> 16);

				b[i++] = (byte)(_MAC >> 8);
				b[i++] = (byte)(_MAC);
				return;
			}

		}
		/// <summary>
		/// Copies the Mac bytes into the array, but in reverse to what other CopyTo method does it. The 
		/// intended routine that will use this is the application update mechanism. The way it does a 
		/// mass mac change requires the mac numbers be placed in backwards.
		/// </summary>
		internal void CopyToRev(byte[] b, ref int offset)
		{
			// Writes 8 bytes, least significant first, and moves offset past them. If fewer than 8
			// bytes are left, nothing is written and offset does not change.
			if (((b.Length - offset) >= 8))
			{
				b[offset++] = (byte)(_MAC);
				b[offset++] = (byte)(_MAC >> 8);

				b[offset++] = (byte)(_MAC >> 16);
				b[offset++] = (byte)(_MAC >> 24);

				b[offset++] = (byte)(_MAC >> 32);
				b[offset++] = (byte)(_MAC >> 40);

				b[offset++] = (byte)(_MAC >> 48);
				b[offset++] = (byte)(_MAC >> 56);
			}
		}
	}
}
