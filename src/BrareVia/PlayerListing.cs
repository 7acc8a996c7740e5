using System.Security.Cryptography;
using System.Text;

namespace BrareVia
{
    /// <summary>
    /// A player listing: one item stack for sale at <see cref="Each"/>
    /// coins, keyed by prefab, quality, variant and a short hash of the
    /// extra data, or by a lot id when one is set.
    /// </summary>
    internal sealed class PlayerListing
    {
        public string Prefab;
        public int Variant;
        public int Quality = 1;
        public int Stack;
        public int Each;
        public string Extra = "";
        /// <summary>
        /// Any non-null LotId wins over the item fields, so lots holding identical items still get
        /// distinct keys.
        /// </summary>
        public string Key
        {
            get
            {
                return LotId != null ? "lot:" + LotId
                    : KeyOf(Prefab, Quality, Variant, Extra);
            }
        }
        internal static string KeyOf(string prefab, int quality,
            int variant, string extra)
        {
            // Prefab "Sword" at quality 2, variant 0 with no extra data gives "Sword|2|0|0".
            return prefab + "|" + quality + "|" + variant + "|" + Short(extra);
        }
        private static string Short(string extra)
        {
            // Null and empty extra both map to "0" and so share a key.
            if (string.IsNullOrEmpty(extra)) return "0";
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(extra));
                var sb = new StringBuilder();
                // The first 6 bytes of the SHA-256 hash give 12 lowercase hex characters. Distinct
                // extras can therefore, rarely, share a key.
                for (int i = 0; i < 6; i++) sb.Append(bytes[i].ToString("x2"));
                return sb.ToString();
            }
        }

        // When set, the listing names a stored lot instead of an item key.
        public string LotId;
    }
}
