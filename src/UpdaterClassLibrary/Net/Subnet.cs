/*
 * Parses an IPv4 subnet in CIDR form into a 32-bit address and mask, prints it back, and tests
 * whether an address lies inside it by comparing masked bits.
 */
using System;
using System.Linq;
using System.Xml.Serialization;

namespace UpdaterClassLibrary.Net
{
	public class Subnet
	{
		[XmlAttribute]
		public string CIDRNotation
		{
			get
			{
				return this.ToString();			
			}
			set
			{
				string[] parts = value.Split('/');
				if (parts.Length != 2)
					throw new Exception("Incorrect subnet format. Use CIDR notation.");
				_address = ParseIPAddress(parts[0]);
				_mask = ParseNetmask(parts[1]);
			}
		}

		uint _address;
		public static uint ParseIPAddress(string address)
		{
			uint addr = 0;
			string[] octets = address.Split('.');
			if (octets.Length != 4)
				throw new Exception("Incorrect address format. IP address should have 4 octets.");

			int i = 3;
			uint octet;
			foreach (string str in octets)
			{
				if (!uint.TryParse(str, out octet))
					throw new Exception("Incorrect address format. Can't parse " + (i+1) + " octet.");
				addr |= (octet << i * 8);
				i--;
			}
			return addr;
		}

		uint _mask;
		private static uint ParseNetmask(string netmask)
		{
			byte mask;
			if (!byte.TryParse(netmask, out mask) || mask > 31)
				throw new Exception("Incorrect net format. Mask should be a number from 0 to 31.");

			if (mask == 0)
				return 0;

			// A prefix of 24 shifts all ones left by 8, giving 0xFFFFFF00. A prefix of 0 is
			// returned directly, since in C# a shift by 32 would leave every bit set.
			return 0xFFFFFFFF << (32 - mask);
		}

		private string IPAddressToString()
		{
			uint[] octets = new uint[4];
			uint intAddr = _address;
			for (byte i = 0; i < 4; i++)
			{
				// Each pass peels off the lowest byte, so octets[0] holds the last octet and the
				// array is printed in reverse.
				uint hibyte = (intAddr >> 8);
				octets[i] = intAddr - (hibyte << 8);
				intAddr = hibyte;
			}
			return string.Format("{0}.{1}.{2}.{3}", octets[3], octets[2], octets[1], octets[0]);
		}

		private string NetmaskToString()
		{
			byte i = 31;
			int iMask = (int)this._mask;
			// Counts set bits from bit 31 down to the first clear one. For 0xFFFFFF00 the loop
			// stops at bit 7, and 31 - 7 gives 24.
			while ((iMask & (1 << i)) != 0)
				i--;

			return (31 - i).ToString();
		}

		public override string ToString()
		{
			return IPAddressToString() + "/" + NetmaskToString();
		}

		public bool IsAddrInRange(uint address)
		{
			return ((address & _mask) == (_address & _mask));
		}
	}
}
