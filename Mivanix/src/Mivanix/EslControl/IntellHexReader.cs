/*
 * Reads an Intel HEX firmware file into an in-memory image and finds an eight-character version
 * string in it. HexRecord parses fixed-width hex fields and advances the caller's offset. Load
 * fills the image with 0xFF and then passes each line to ParseIntellHexRecord, which writes data
 * records at their full address minus the given offset, keeps the extended address between lines
 * and tracks the highest index written. The constructor loads the file, then probes several
 * candidate locations for a marker, reads the version there and maps one of its characters to
 * variant info. Failures set Status and Message instead of throwing, and the indexer and CopyTo
 * are bounded by the highest address loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Mivanix.EslControl
{
	internal class HexRecord
	{
		private HexRecord()
		{
		}

		/// <summary>
		/// Example: for ":10...", Offset 1 reads "10" as 16 and leaves Offset at 3.
		/// </summary>
		public static byte GetByte(string s, ref int Offset)
		{
			byte b= byte.Parse(s.Substring(Offset,2),
				System.Globalization.NumberStyles.HexNumber);
			Offset +=2;
			return b;
		}
		public static UInt16 GetUInt16(string s, ref int Offset)
		{
			UInt16 ui = UInt16.Parse(s.Substring(Offset, 4),
				System.Globalization.NumberStyles.HexNumber);
			Offset += 4;
			return ui;
		}
		public static UInt32 GetUInt32(string s, ref int Offset)
		{
			UInt32 ui = UInt32.Parse(s.Substring(Offset, 8),
				System.Globalization.NumberStyles.HexNumber);
			Offset += 8;
			return ui;
		}
	}
	 
	class IntellHexReader
	{
		private TextReader		Reader;
		/// <summary>
		/// Subtracted from every record's full address, so data at that address lands at index 0.
		/// </summary>
		private uint			Offset;
		/// <summary>
		/// Upper part of the address set by record types 2, 4 and 5; it carries over to the data
		/// records that follow.
		/// </summary>
		private uint			ExtAddress;

		public byte[]			BinaryData;
		public string			Message;
		public string			Version;
		public VariantInfo		vInfo;
		public uint				StartOffset = 00000;
		public FirmwareUpdateState Status = FirmwareUpdateState.FirmwareFileValid;

		/// <summary>
		/// Maximal Address, this is used to check passed in array 
		/// index values are not out of bounds
		/// </summary>
		private uint MaxAddress = 0x0000;

		public IntellHexReader(string FileName, uint AddressOffset)
		{
			// ReadBlock is the distance from StartOffset to the version; VariantReadOffset is the
			// index of the version character passed to EslVariantInfo.
			uint ReadBlock			= 0x0090;
			int  VariantReadOffset	= 2;

			StartOffset				= 0x0000;

			if (!File.Exists(FileName))
			{
				Message	= FileName + " doesn't exist";
				Status	= FirmwareUpdateState.FilewareFileNotValid;
			}
			else
			{
				try
				{
					StreamReader sr = File.OpenText(FileName);

					try
					{
						Load(sr, AddressOffset);
					}
					finally
					{
						sr.Close();
					}

					// Candidates are tried in order: 0x890, 0x6890, 0, 0x1000+0x2E090 = 0x2F090,
					// and then 0x15000. The first four each need byte 0x49 there and a byte in
					// 0x41..0x5A three bytes later.
					StartOffset = 0x00000800;

					if (this.BinaryData[StartOffset + ReadBlock] != 0x49 ||
						this.BinaryData[StartOffset + ReadBlock + 3] < 0x41 ||
						this.BinaryData[StartOffset + ReadBlock + 3] > 0x5A )
					{
						StartOffset = 0x00006800;

						if (this.BinaryData[StartOffset + ReadBlock] != 0x49 ||
							this.BinaryData[StartOffset + ReadBlock + 3] < 0x41 ||
							this.BinaryData[StartOffset + ReadBlock + 3] > 0x5A)
						{
							StartOffset = 0x00000;
							ReadBlock = 0x0000;
							if (this.BinaryData[StartOffset + ReadBlock] != 0x49 ||
								this.BinaryData[StartOffset + ReadBlock + 3] < 0x41 ||
								this.BinaryData[StartOffset + ReadBlock + 3] > 0x5A)
							{
								StartOffset = 0x1000;
								ReadBlock = 0x2E090;
								if (this.BinaryData[StartOffset + ReadBlock] != 0x49 ||
									this.BinaryData[StartOffset + ReadBlock + 3] < 0x41 ||
									this.BinaryData[StartOffset + ReadBlock + 3] > 0x5A)
								{
									// The last candidate needs 0xA5 at 0x15000; the version is
									// read from 0x15002, and its character at index 4 is byte
									// 0x15006, the same byte checked here.
									StartOffset = 0x00015000;
									ReadBlock = 0x000000002;
									VariantReadOffset = 4;
									if (this.BinaryData[StartOffset] != 0xA5 ||
										this.BinaryData[StartOffset + 6] < 0x41 ||
										this.BinaryData[StartOffset + 6] > 0x5A)
									{
										Message = "Invalid firmware file";
										Status = FirmwareUpdateState.FilewareFileNotValid;

										return;
									}
								}
								else
								{
									//  Grab the start address stored at 0x2F018 and save it.
									//  Copy the 200 bytes of meta data at 0x2F000 to just below the start offset
									//  and read the version from there.

									MaxAddress = this.BinaryData[0x2F018];
									MaxAddress |= (uint)(this.BinaryData[0x2F019]) << 8;
									MaxAddress |= (uint)(this.BinaryData[0x2F01A]) << 16;
									MaxAddress |= (uint)(this.BinaryData[0x2F01B]) << 24;
									// Example: bytes 00 E0 02 00 at 0x2F018 give 0x0002E000, plus
									// 0x1000 plus 1 gives 0x2F001, which now bounds the indexer
									// and CopyTo.
									MaxAddress += StartOffset;
									MaxAddress += 1;

									// 0x1000 - 200 = 0xF38, so the copied block fills 0xF38..0xFFF
									// and the version is read at 0xF38 + 0x90, the copy of
									// 0x2F090.
									StartOffset -= 200;

									ReadBlock = 0x00090;

									System.Array.Copy(this.BinaryData, 0x2F000, this.BinaryData, StartOffset, 200);
								}
							}
						}
					}

					StringBuilder sb = new StringBuilder(8);

					sb.Append((char)this.BinaryData[StartOffset + ReadBlock]);
					sb.Append((char)this.BinaryData[StartOffset + ReadBlock + 1]);
					sb.Append((char)this.BinaryData[StartOffset + ReadBlock + 2]);
					sb.Append((char)this.BinaryData[StartOffset + ReadBlock + 3]);
					sb.Append((char)this.BinaryData[StartOffset + ReadBlock + 4]);
					sb.Append((char)this.BinaryData[StartOffset + ReadBlock + 5]);
					sb.Append((char)this.BinaryData[StartOffset + ReadBlock + 6]);
					sb.Append((char)this.BinaryData[StartOffset + ReadBlock + 7]);

					Version = sb.ToString();
					// Throws if Version is shorter than VariantReadOffset + 1, which the catch
					// below turns into an invalid-file status.
					vInfo = EslVariantInfo.Info(Version[VariantReadOffset]);
				}
				catch (Exception ex)
				{
					Message	= "Invalid firmware file (" + ex.Message + ")";
					Status	= FirmwareUpdateState.FilewareFileNotValid;
				}
			}
		}

		public void Load(TextReader Reader, uint Offset)
		{
			this.Reader		= Reader;
			this.Offset		= Offset;
			MaxAddress		= 0;
			// 262144 bytes; addresses that no record writes read back as 0xFF.
			BinaryData		= new byte[262144];

			for (UInt32 i = 0; i <  BinaryData.Length; i++)
			{
				BinaryData[i] = 0xFF;
			}

			String Line = Reader.ReadLine();
			while (Line != null)
			{
				// Stops at the first end record once any byte above index 0 has been written. A
				// line without ':' or with an unknown type also returns 1, so it ends loading too.
				if (ParseIntellHexRecord(Line) == 1 && TopAddress > 1)
				{
					return;					
				}
				Line = Reader.ReadLine();
			}
		}

		/// <summary>
		/// Indexer, always returns a byte. If the index exceeds the maximum that has been loaded from
		/// the Intel File then it will throw an exception of type ArgumentOutOfRangeException.
		/// </summary>
		public byte this[UInt64 ix]
		{
			get 
			{
				if (ix <= MaxAddress)
					return BinaryData[ix];
				else
				{
					throw new ArgumentOutOfRangeException("Index Too high");
				}
			}
 		}

		public uint TopAddress
		{
			get 
			{
				return MaxAddress + 1; 
			}
		}

		public void CopyTo(sbyte[] target, uint offset, uint start, uint length)
		{
			// Example: start 0x100 with length 0x10 needs MaxAddress of at least 0x10F.
			if ((start + length) > (MaxAddress + 1))
			{
				throw new ArgumentOutOfRangeException("Index out of range");
			}

			// Copies from the last byte down to the first; a length of 0 copies nothing. In an
			// unchecked context the cast maps 0xFF to -1.
			while( length-- != 0)
			{
				target[offset + length] = (sbyte)BinaryData[start + length];	
			}
		}

		public void CopyTo(byte[] target, uint offset, uint start, uint length)
		{
			if ((start + length) > (MaxAddress + 1))
			{
				throw new ArgumentOutOfRangeException("Index out of range");
			}

			while( length-- != 0)
			{
				target[offset + length] = BinaryData[start + length];	
			}
		}

		private void UpdateMaxAdddress(uint Address)
		{
			if (Address > MaxAddress)
				MaxAddress = Address;
		}

		private byte ParseIntellHexRecord(string Line)
		{
			uint			Address = 0;
			byte			RecordType = 0;
			// Starts at 1 to skip the ':'; the fields follow as length, 16-bit address and type,
			// then the data.
			int				ix = 1;

			byte LastIntellHexRecordType = 1;


			if (Line.StartsWith(":"))
			{
				byte length			= HexRecord.GetByte(Line, ref ix);
				Address				= HexRecord.GetUInt16(Line, ref ix);
				RecordType			= HexRecord.GetByte(Line, ref ix);

				switch(RecordType)
				{
					case 0:
					{
						if (length > 0)
						{
							// Example: after a type 4 record with 0x0001, ExtAddress is 0x10000,
							// so address 0x2000 becomes 0x12000, and index 0x12000 when Offset is
							// 0.
							uint TmpAddress = Address + ExtAddress;
							// A record that starts below Offset or runs past the image end is
							// skipped as a whole.
							if (TmpAddress >= Offset && ((TmpAddress + length - Offset) <= BinaryData.Length) )
							{
								for (int i = 0; i < length; i++)
								{
									BinaryData[i + TmpAddress - Offset] = HexRecord.GetByte(Line, ref ix);
									UpdateMaxAdddress((uint)(i + TmpAddress - Offset));
								}
							}
						}
						LastIntellHexRecordType = RecordType;
						break;
					}
					case 1:
					{
						LastIntellHexRecordType = RecordType;
						break;
					}
					case 2:
					{
						// Segment value times 16, e.g. 0x1000 gives 0x10000.
						ExtAddress = HexRecord.GetUInt16(Line, ref ix) * 0x0010u;
						LastIntellHexRecordType = RecordType;
						break;
					}
					case 3:
					{
						LastIntellHexRecordType = RecordType;
						break;
					}
					case 4:
					{
						ExtAddress = (uint)HexRecord.GetUInt16(Line, ref ix) << 16;
						LastIntellHexRecordType = RecordType;
						break;
					}
					case 5:
					{
						// Example: 0x00050123 gives ExtAddress 0x50000, so the image grows from
						// 0x40000 to 0x50000 bytes.
						uint StartLinearAddress = HexRecord.GetUInt32(Line, ref ix);
						ExtAddress = StartLinearAddress & 0xFFFF0000;
						Address = StartLinearAddress & 0x0000FFFF;
						LastIntellHexRecordType = RecordType;

						if (BinaryData.Length < ExtAddress)
						{
							byte[] tmpBinData = BinaryData;
							BinaryData = new byte[(int)ExtAddress];
							// Only the new tail is filled with 0xFF; the old content is then
							// copied over the front.
							for (int i = tmpBinData.Length; i < BinaryData.Length; i++)
							{
								BinaryData[i] = 0xFF;
							}
							tmpBinData.CopyTo(BinaryData, 0);
							tmpBinData = null;

						}
						break;
					}
				}
			}
			return LastIntellHexRecordType;
		}
	}
}
