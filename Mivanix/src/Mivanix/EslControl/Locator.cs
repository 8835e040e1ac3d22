/*
 * Answers UDP discovery requests on port 8723 with a fixed 69-byte description of the base
 * station. Init binds the socket and starts an asynchronous receive. Each callback checks for the
 * four-byte request, builds the reply with SetSendData from the stored base station and
 * EslNetworkController's station information, and sends it back to the sender. Its finally block
 * then arms the next receive, and errors are swallowed or traced.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Mivanix.EslControl
{
	public static class Locator
	{
		static UdpClient u = new UdpClient();
		static UdpState s = new UdpState();

		private static EslBaseStation EBS50{get;set;}

		public struct UdpState
		{
			public UdpClient u;
			public IPEndPoint e;
		}

		const int SEND_DATA_BYTES	= 69;
		static byte[] sendData = new byte[SEND_DATA_BYTES];

		const byte TAG_CMD = 0xFF;
		const byte TAG_STATUS = 0xFE;
		const byte CMD_DISCOVER_TARGET = 0x02;

		/// <summary>
		/// A non-hex character gives -1, which makes the later Convert.ToByte throw; the catch in
		/// SetSendData then traces it and leaves the reply partly filled.
		/// </summary>
		static int HexToInt(char hexChar)
		{
			hexChar = Char.ToLower(hexChar);

			if ((hexChar >= '0') && (hexChar <= '9'))
				return hexChar - '0';
			else if ((hexChar >= 'a') && (hexChar <= 'f'))
				return hexChar - 'a' + 10;
			else
				return -1;
		}

		/// <summary>
		/// Layout: 0 tag, 1 length, 2 command, 3 low byte of the variant, 5-8 IPv4 address, 9-14
		/// MAC, 15-16 port, 17-18 PAN id, 19-50 host name, 51-56 version, 57 channel, 58-59 LAN id,
		/// 60-67 second version part, 68 checksum; multi-byte numbers are big-endian.
		/// </summary>
		private static void SetSendData()
		{
			try
			{
				for (int i = 0; i < SEND_DATA_BYTES; i++)
					sendData[i] = 0;
				sendData[0] = TAG_STATUS;
				sendData[1] = SEND_DATA_BYTES;
				sendData[2] = CMD_DISCOVER_TARGET;
				sendData[3] = Convert.ToByte(Convert.ToInt32(EBS50.Variant) & 0xFF);

				byte[] b = EBS50.IpAddress.GetAddressBytes();
				for (int i = 0; i < 4; i++)
					sendData[5 + i] = b[i];

				string s = EslNetworkController.EBS50Information.MAC;
				for (int i = 0; i < 6; i ++)
					sendData[9 + i] = Convert.ToByte((HexToInt(s[i * 2 + 0]) << 4) + HexToInt(s[i * 2 + 1]));

				int port = EslNetworkController.EBS50Information.Port;
				sendData[15] = Convert.ToByte(port >> 8);
				sendData[16] = Convert.ToByte(port & 0xFF);

				sendData[17] = Convert.ToByte(EBS50.CurrentPanId >> 8);
				sendData[18] = Convert.ToByte(EBS50.CurrentPanId & 0xFF);

				s = EslNetworkController.EBS50Information.Hostname ?? "Unknown";
				for (int i = 0; i < 32 && i < s.Length; i++)
					sendData[19 + i] = Convert.ToByte(s[i]);
				
				// Example: "abc1.2.3_rc1" puts "1.2.3" (from index 3) in bytes 51-55 and "rc1" in
				// bytes 60-62.
				string[] versions = EslNetworkController.EBS50Information.Version.Split('_');
				string version1 = versions[0];
				for (int i = 0; i < 6 && i + 3 < version1.Length; i++)
					sendData[51 + i] = Convert.ToByte(version1[i + 3]);
				sendData[57] = Convert.ToByte(EBS50.CurrentChannel);
				sendData[58] = Convert.ToByte(EBS50.CurrentLanId >> 8);
				sendData[59] = Convert.ToByte(EBS50.CurrentLanId & 0xFF);
				if (versions.Length > 1)
				{
					string version2 = versions[1];
					for (int i = 0; i < 8 && i < version2.Length; i++)
						sendData[60 + i] = Convert.ToByte(version2[i]);
				}

				// The last byte starts at 0 and has every other byte subtracted, so all 69 bytes
				// sum to 0 modulo 256; if the others sum to 0x1F3, it becomes 0x0D.
				for (int i = 0; i < SEND_DATA_BYTES - 1; i ++)
					sendData[SEND_DATA_BYTES - 1] -= sendData[i];
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.ToString());
			}

		}

		/// <summary>
		/// Retries BeginReceive on each failure, up to 51 attempts in total.
		/// </summary>
		private static void ReceiveData (int callsMade = 0)
		{
			if (callsMade > 50)
			{
				return;  // max recursion limit to avoid stack overflow problem (should never happen)
			}
			try
			{
				u.BeginReceive(new AsyncCallback(ReceiveCallback), s);
			}
			catch (Exception)
			{
				ReceiveData(callsMade + 1);
			}
		}

		private static void ReceiveCallback(IAsyncResult ar)
		{
			try
			{
				try
				{
					UdpClient _r = ((UdpState)(ar.AsyncState)).u;
					IPEndPoint _e = ((UdpState)(ar.AsyncState)).e;

					byte[] receiveData = _r.EndReceive(ar, ref _e);
				    // Only an exact four-byte request is accepted; 0xFF + 0x04 + 0x02 + 0xFB =
				    // 0x200, so it follows the same zero-sum rule.
				    if (receiveData.Length >= 4 && receiveData.Length <= 4 + 0 && receiveData[0] == TAG_CMD && receiveData[1] == 0x04 && receiveData[2] == CMD_DISCOVER_TARGET && receiveData[3] == 0xFB)
					{
						SetSendData();
						// EndReceive updated _e to the sender, so the reply goes back to it.
						_r.Send(sendData, SEND_DATA_BYTES, _e);
					}
				}
				catch (Exception e)
				{
					// ignored
				}
			}
			finally
			{
                // Runs after every datagram, including ignored or failing ones, so listening
                // continues.
                ReceiveData(0);
			}
		}

		/// <summary>
		/// Init
		/// </summary>
		public static void Init(EslBaseStation ebs50)
		{
			try
			{
				EBS50 = ebs50;

				IPEndPoint ip = new IPEndPoint(IPAddress.Any, 8723);

				// Replaces the unbound client from the field initializer; a bind failure leaves no
				// receive running.
				u = new UdpClient(ip);

				s = new UdpState();
				s.e = ip;
				s.u = u;

				ReceiveData(0);
			}
			catch(Exception e)
			{
				// ignored
			}
		}
	}
}
