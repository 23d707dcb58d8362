/*
 * Parses the text of a Zone.Identifier stream into an object holding a zone number, a referrer URL
 * and a host URL, with setters closed to callers. ExtractFrom creates an empty instance and runs
 * three independent regex searches over the whole text. It sets each property only when its key is
 * found, so a missing key leaves that property null. Keys match case-insensitively anywhere in the
 * text, and only the first occurrence of each key is used.
 */
using System;
using System.Text.RegularExpressions;
using Foundation.Common;
using Foundation.Common.IO;
using Foundation.Annotations;

namespace Foundation.Common.IO
{
    public sealed class FileZoneIdentifierMetadata
    {
        /// <summary>
        /// This captures exactly one digit after ZoneId=, so "ZoneId=3" yields 3. The optional
        /// trailing whitespace does not change the capture.
        /// </summary>
        private static readonly Regex _zoneIdRegex = new Regex(@"ZoneId=(?<zoneId>\d)\s?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// A URL value runs up to the first whitespace character, so it ends at the line break that
        /// follows it and cannot contain spaces.
        /// </summary>
        private static readonly Regex _referrerRegex = new Regex(@"ReferrerUrl=(?<referrerUrl>\S+)\s?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex _hostRegex = new Regex(@"HostUrl=(?<hostUrl>\S+)\s?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private const String GroupNameZoneId = "zoneId";
        private const String GroupNameReferrerUrl = "referrerUrl";
        private const String GroupNameHostUrl = "hostUrl";

        private const RegexOptions GeneralRegexOptions = RegexOptions.Compiled | RegexOptions.IgnoreCase;

        /// <summary>
        /// Because the constructor is private, instances can only be created by ExtractFrom.
        /// </summary>
        private FileZoneIdentifierMetadata()
        {
        }

        public Int32? ZoneId { get; private set; }

        public String Referrer { get; private set; }

        public String Host { get; private set; }

        public static FileZoneIdentifierMetadata ExtractFrom(String value)
        {
            Check.NotNull(value, nameof(value));

            var fileZoneIdentifierMetadata = new FileZoneIdentifierMetadata();

            Int32 zoneId;
            if (TryExtractZoneId(value, out zoneId))
            {
                fileZoneIdentifierMetadata.ZoneId = zoneId;
            }

            String referrerUrl;
            if (TryExtractReferrer(value, out referrerUrl))
            {
                fileZoneIdentifierMetadata.Referrer = referrerUrl;
            }

            String hostUrl;
            if (TryExtractHost(value, out hostUrl))
            {
                fileZoneIdentifierMetadata.Host = hostUrl;
            }

            return fileZoneIdentifierMetadata;
        }

        private static Boolean TryExtractZoneId(String value, out Int32 id)
        {
            Match match = _zoneIdRegex.Match(value);

            if (match.Success)
            {
                // The capture is a single digit character, and TryParse's result is returned as
                // is. A digit that TryParse cannot read reports false and leaves ZoneId null.
                return Int32.TryParse(match.Groups[GroupNameZoneId].Value, out id);
            }

            id = default(Int32);
            return false;
        }

        private static Boolean TryExtractReferrer(String value, out String url)
        {
            Match match = _referrerRegex.Match(value);

            if (match.Success)
            {
                // The value is never empty here, because \S+ needs at least one character for the
                // match to succeed.
                url = match.Groups[GroupNameReferrerUrl].Value;
                return true;
            }

            url = default(String);
            return false;
        }

        private static Boolean TryExtractHost(String value, out String url)
        {
            Match match = _hostRegex.Match(value);

            if (match.Success)
            {
                url = match.Groups[GroupNameHostUrl].Value;
                return true;
            }

            url = default(String);
            return false;
        }
    }
}
