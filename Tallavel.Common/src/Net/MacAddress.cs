/*
 * Parses MAC address text with colon, hyphen or no separators into a colon-separated form, and
 * compares addresses ignoring case. Parse validates and rebuilds the pairs, while TryParse and the
 * helpers wrap it and yield EmptyAddress on bad format.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Tallavel.Common.Net {
    public class MacAddress {
        /// <summary>
        /// Matches twelve hex digits in pairs, where each of the first five pairs may be followed
        /// by one colon or hyphen, so mixed separators such as "aa:bb-ccddeeff" pass.
        /// </summary>
        private static readonly Regex ValidateMac = new Regex(@"^(?:[A-Fa-f0-9]{2}[:-]{0,1}){5}[A-Fa-f0-9]{2}$");
        /// <summary>
        /// This works because ValidateMac is declared above, and static fields initialize in
        /// declaration order.
        /// </summary>
        public static MacAddress BroadcastAddress = Parse("FF:FF:FF:FF:FF:FF");
        public static MacAddress EmptyAddress = Parse("00:00:00:00:00:00");
        private string address;
        private string oui;

        virtual public string Address {
            get { return address; }
            protected set { address = value; }
        }

        virtual public string Oui {
            get { return oui; }
            protected set { oui = value; }
        }

        public static MacAddress Parse(string macString) {
            if(!ValidateMac.IsMatch(macString)) {
                throw new FormatException("invalid MAC Address format for " + macString);
            }
            macString = macString.Replace("-", string.Empty).Replace(":", string.Empty);
            var sb = new StringBuilder();
            char[] chars = macString.ToCharArray();

            // Takes two characters per pass, so "aabbccddeeff" becomes "aa:bb:cc:dd:ee:ff:",
            // keeping letter case.
            for(int i = 0; i < chars.Length;) {
                sb.AppendFormat("{0}{1}:", chars[i++], chars[i++]);
            }
            // Drops the trailing colon left by the loop.
            sb.Remove(sb.Length - 1, 1);
            return new MacAddress { Address = sb.ToString() };
        }

        public override bool Equals(object obj) {
            if(obj is MacAddress)
                return Address.Equals((obj as MacAddress).Address, StringComparison.InvariantCultureIgnoreCase);
            return base.Equals(obj);
        }

        public override int GetHashCode() {
            // Case is ignored, as in Equals.
            return StringComparer.InvariantCultureIgnoreCase.GetHashCode(Address);
        }

        public bool EqualsAddress(string address) {
            MacAddress mac;
            return TryParse(address, out mac) && mac.Equals(this);
        }

        public static bool TryParse(string macString, out MacAddress mac) {
            try {
                mac = Parse(macString);
                return true;
            }
            catch(FormatException) {
                // On failure mac is EmptyAddress, so the return value, not mac, tells success.
                mac = EmptyAddress;
                return false;
            }
        }

        public static bool IsNotEmptyOrInvalid(string macString) {
            // The catch below also turns into false the ArgumentNullException that a null string
            // raises in the regex check, which TryParse lets through.
            try {
                MacAddress mac;
                return TryParse(macString, out mac) && !mac.Equals(EmptyAddress);
            }
            catch { return false; }
        }

        public override string ToString() {
            return Address;
        }
    }
}
