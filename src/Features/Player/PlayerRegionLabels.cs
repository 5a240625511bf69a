/*
 * Turns a region code into readable text: FormatTag gives an uppercase name, and FormatInfo gives
 * "Name (code)". Unknown codes show as their own uppercase code, and blank input or "-" gives an
 * empty tag or "-".
 */
namespace TelvaRen.Features.Player
{
    internal static class PlayerRegionLabels
    {
        /// <summary>
        /// Example: " eu " gives "EUROPE". Blank input gives an empty string.
        /// </summary>
        public static string FormatTag(string region)
        {
            string name = GetFullName(region);
            return string.IsNullOrEmpty(name) ? string.Empty : name.ToUpperInvariant();
        }

        /// <summary>
        /// Example: " JP " gives "Japan (jp)", "xyz" gives "XYZ (xyz)", and null gives "-".
        /// </summary>
        public static string FormatInfo(string region)
        {
            string code = Normalize(region);
            string name = GetFullName(region);
            if (string.IsNullOrEmpty(name))
                return "-";
            return string.IsNullOrEmpty(code) ? name : name + " (" + code + ")";
        }

        /// <summary>
        /// "us" and "use" both map to US East.
        /// </summary>
        private static string GetFullName(string region)
        {
            string value = Normalize(region);
            switch (value)
            {
                case "asia": return "Asia";
                case "au": return "Australia";
                case "cae": return "Canada East";
                case "cn": return "Chinese Mainland";
                case "eu": return "Europe";
                case "hk": return "Hong Kong";
                case "in": return "India";
                case "jp": return "Japan";
                case "kr": return "South Korea";
                case "ru": return "Russia";
                case "rue": return "Russia East";
                case "sa": return "South America";
                case "tr": return "Turkey";
                case "uae": return "United Arab Emirates";
                case "us":
                case "use": return "US East";
                case "usw": return "US West";
                case "ussc": return "US South Central";
                case "za": return "South Africa";
                default: return string.IsNullOrEmpty(value) ? string.Empty : value.ToUpperInvariant();
            }
        }

        /// <summary>
        /// Treats "-" the same as blank, so a placeholder value never appears as a region code.
        /// </summary>
        private static string Normalize(string region)
        {
            return string.IsNullOrWhiteSpace(region) || region == "-"
                ? string.Empty
                : region.Trim().ToLowerInvariant();
        }
    }
}
