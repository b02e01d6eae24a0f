/*
 * Classifies backup-related files by name alone. FactorImageName splits a name into prefix, backup
 * number, dash-separated suffix tokens and extension. DetermineType checks those tokens and maps
 * the path's ending to a Kind, and IsVolumeImageFileKind decides which kinds are image files.
 * CreateVolumeImageFile combines them and never opens the file.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;

namespace Backup.SybeVan
{
    public class KnownFileFactory
    {
        public enum Kind
        {
            Unspecified,
            SPFull,
            SPIncremental,
            SPSpanFull,
            SPSpanIncremental,
            IMDailyConsolidated,
            IMWeeklyConsolidated,
            IMMonthlyConsolidated,
            IMRollingConsolidated,
            SPPassword,
            MD5Hash
        }

        /// <summary>
        /// Returns null for password, hash and unrecognised names.
        /// </summary>
        public static VolumeImageFile CreateVolumeImageFile(string pathName)
        {
            Kind kind = DetermineType(pathName);
            if (!IsVolumeImageFileKind(kind)) { return null; }
            return new VolumeImageFile(pathName, kind);
        }

        /// <summary>
        /// Uses the given kind as is; the name is not classified.
        /// </summary>
        public static VolumeImageFile CreateVolumeImageFile(string pathName, KnownFileFactory.Kind kindOf)
        {
            return new VolumeImageFile(pathName, kindOf);
        }

        // A volume image file has a format that is known by the SPTI SDK. This is in contrast
        // to known file types that the SPTI SDK does not support. SPTI SDK doesn't have a master list
        // of all the valid image filenames that it supports. In this method we are simply emulating
        // these checks.
        public static bool IsVolumeImageFileKind(Kind kind)
        {
            // Any value not listed, such as an integer cast outside the enum, falls through to
            // false.
            switch (kind)
            {
                case Kind.Unspecified:
                case Kind.SPPassword:
                case Kind.MD5Hash:
                    return false;

                case Kind.SPFull:
                case Kind.SPIncremental:
                case Kind.SPSpanFull:
                case Kind.SPSpanIncremental:
                case Kind.IMDailyConsolidated:
                case Kind.IMWeeklyConsolidated:
                case Kind.IMMonthlyConsolidated:
                case Kind.IMRollingConsolidated:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Example: "D:\img\VOL-b001-i002-cd.spi" gives prefix "VOL", backup "b001", suffixes
        /// ["i002", "cd"] and extension ".spi". With no case-sensitive "-b" plus three or more
        /// digits, backup stays empty and the suffix array is empty.
        /// </summary>
        public static void FactorImageName(string pathName, out string prefix, out string backup, out string[] suffixTokens, out string extension)
        {
            // A span piece of an incremental ("x-b001-i002.spi.sp2") loses its ".spi" too.
            prefix = Regex.Replace(Path.GetFileNameWithoutExtension(pathName), @"\.spi$", "", RegexOptions.IgnoreCase);
            backup = "";
            suffixTokens = null;
            extension = System.IO.Path.GetExtension(pathName);

            string workNameA = prefix;
            Regex backupRegex = new Regex(@"-b\d{3,}");
            Match matchA = backupRegex.Match(workNameA);
            if (matchA.Success)
            {
                prefix = workNameA.Substring(0, matchA.Index);
                // Drops the dash but keeps the "b"; only the first match counts.
                backup = workNameA.Substring(matchA.Index + 1, matchA.Length - 1); // skip the '-' char
                string suffixCollection = workNameA.Substring(matchA.Index + matchA.Length);
                suffixTokens = suffixCollection.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
            }

            // pass back an empty string array if there are no suffixes
            if (suffixTokens == null) { suffixTokens = new string[0]; }
        }

        /// <summary>
        /// Returns Unspecified unless the name has a backup token, and any first suffix is exactly
        /// "i" plus three or more digits and any later ones exactly "c" plus d, m, r or w. Example:
        /// "vol-b002-i005-cw.spi" is IMWeeklyConsolidated, but "vol-b002-cw.spi" is Unspecified.
        /// </summary>
        public static Kind DetermineType(string pathName)
        {
            Kind kind = Kind.Unspecified;

            string prefix, backup;
            string[] suffixTokens;
            string extension;
            FactorImageName(pathName, out prefix, out backup, out suffixTokens, out extension);
            if (string.IsNullOrEmpty(backup)) { return kind; }

            if (suffixTokens.Length > 0)
            {
                Regex incRegex = new Regex(@"i\d{3,}");
                Match matchC = incRegex.Match(suffixTokens[0]);
                if (!matchC.Success) { return kind; }
                // Match finds the pattern anywhere in the token, so the length check makes it
                // cover the whole token: "xi002" matches four of five characters and is rejected.
                if (matchC.Length != suffixTokens[0].Length) { return kind; }
            }

            if (suffixTokens.Length > 1)
            {
                Regex consolidateRegex = new Regex(@"c[dmrw]");
                for (int i = 1; i < suffixTokens.Length; i++)
                {
                    Match matchD = consolidateRegex.Match(suffixTokens[i]);
                    if (!matchD.Success) { return kind; }
                    if (matchD.Length != suffixTokens[i].Length) { return kind; }
                }
            }

            // Incremental span pieces also match the full-span pattern and are told apart by the
            // longer ".spi.spN" pattern.
            Regex fullSpanRegex = new Regex(@"\.sp\d+$");
            Regex incSpanRegex = new Regex(@"\.spi\.sp\d+$");

            string lcPathName = pathName.ToLower();
            if (lcPathName.EndsWith(".spf")) { kind = Kind.SPFull; }
            else if (lcPathName.EndsWith(".spi"))
            {
                kind = Kind.SPIncremental;
                if (lcPathName.EndsWith("-cd.spi")) { kind = Kind.IMDailyConsolidated; }
                else if (lcPathName.EndsWith("-cw.spi")) { kind = Kind.IMWeeklyConsolidated; }
                else if (lcPathName.EndsWith("-cm.spi")) { kind = Kind.IMMonthlyConsolidated; }
                else if (lcPathName.EndsWith("-cr.spi")) { kind = Kind.IMRollingConsolidated; }
            }
            else if (fullSpanRegex.Match(lcPathName).Success)
            {
                kind = Kind.SPSpanFull;
                if (incSpanRegex.Match(lcPathName).Success) { kind = Kind.SPSpanIncremental; }
            }
            else if (lcPathName.EndsWith(".spk")) { kind = Kind.SPPassword; }
            else if (lcPathName.EndsWith(".md5")) { kind = Kind.MD5Hash; }
            return kind;
        }
    }
}
