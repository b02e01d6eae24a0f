/*
 * Turns a semicolon-separated list of file wildcards into one anchored regular expression, with
 * the terms joined by alternation. WildcardToRegex passes input prefixed with regex: straight
 * through. Otherwise WildcardToTerms splits and normalises the terms, and TermsToRegex translates
 * them, turning either input separator into the separator configured for the output. Lists made
 * only of plain extension patterns take a shorter single-expression form. matchNameOnly tells the
 * caller whether the regex targets the file name alone rather than the full path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Backup.Util;
using System.Text;
using System.IO;

namespace Backup.Util
{
    public class RegexWildcardParser
    {
        /// <summary>
        /// Primary and alternate separators recognised in wildcards; _pathSeparators concatenates
        /// them for lookups, and _pathSeparatorPerl is the separator written into the generated
        /// regex.
        /// </summary>
        char _pathSeparator;
        char _pathSeparatorAlt;
        string _pathSeparators;
        char _pathSeparatorPerl;

		/// <summary>
		/// A '\0' argument picks a default: the platform separator for the primary, and the primary
		/// for the other two. Example: '\\', '\0', '/' recognises only backslash and writes '/'
		/// into the regex.
		/// </summary>
		public RegexWildcardParser(char pathSeparator, char pathSeparatorAlt, char pathSeparatorPerl)
		{
            if (pathSeparator == '\0')
                _pathSeparator = Path.DirectorySeparatorChar;
            else
                _pathSeparator = pathSeparator;
            
            if (pathSeparatorAlt == '\0')
                _pathSeparatorAlt = _pathSeparator;
            else
                _pathSeparatorAlt = pathSeparatorAlt;

            _pathSeparators = String.Format("{0}{1}", _pathSeparator, _pathSeparatorAlt);

			if (pathSeparatorPerl == '\0')
				_pathSeparatorPerl = _pathSeparator;
			else
				_pathSeparatorPerl = pathSeparatorPerl;
		}

        /// <summary>
        /// Recognises both platform separators and writes '/' into the regex.
        /// </summary>
        public RegexWildcardParser()
        {
            _pathSeparator = Path.DirectorySeparatorChar;
            _pathSeparatorAlt = Path.AltDirectorySeparatorChar;
            _pathSeparators = String.Format("{0}{1}", _pathSeparator, _pathSeparatorAlt);
            _pathSeparatorPerl = '/';
        }

        public bool WildcardToRegex(string wildcard, bool isRelativePath, out string regex, out bool matchNameOnly)
        {
            bool ret = true;
            regex = "";
            matchNameOnly = false;

            // Example: regex: name: ^a.*$ yields the regex ^a.*$ with matchNameOnly true; the text
            // after the prefixes is not checked.
            if (wildcard.StartsWith("regex:"))
            {
                regex = wildcard.Substring(6).TrimStart();

                matchNameOnly = false;
                if (regex.StartsWith("name:"))
                {
                    regex = regex.Substring(5).TrimStart();
                    matchNameOnly = true;
                }
            }
            else
            {
                List<string> terms;
                if ((ret = WildcardToTerms(wildcard, isRelativePath, out terms, out matchNameOnly)))
                    ret = TermsToRegex(terms, out regex);
            }

            return ret;
        }

        bool WildcardToTerms(string wildcard, bool isRelativePath, out List<string> terms, out bool matchNameOnly)
        {
            terms = new List<string>();
            matchNameOnly = false;

            // Finds a marker of the form :N: that doesn't occur in the input, so the sequence :;
            // survives the split on ';'. Example: a:;b;c becomes a:1:b;c, splits into two entries,
            // and the first is restored to a:;b.
            int extraCount = 1;
            string temp = String.Format(":{0}:", extraCount);
            while (wildcard.Contains(temp))
                temp = String.Format(":{0}:", ++extraCount);

            wildcard = wildcard.Replace(":;", temp);

            // Empty entries from doubled or trailing semicolons are dropped.
            var wildcards = wildcard.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            var hasPathSeparator = false;
            for (int i = 0; i != wildcards.Count(); ++i)
            {
                wildcards[i] = wildcards[i].Replace(temp, ":;").Trim();
                if (wildcards[i].Contains(_pathSeparator) || wildcards[i].Contains(_pathSeparatorAlt))
                    hasPathSeparator = true;
            }

            // Name-only matching applies only to a relative wildcard none of whose terms contains
            // a separator.
            matchNameOnly = isRelativePath && !hasPathSeparator;

            for (int j = 0; j != wildcards.Count(); ++j)
            {
                var item = wildcards[j].Trim();
                if (!string.IsNullOrEmpty(item))
                {
                    if (!item.StartsWith("regex:"))
                    {
                        // A trailing *.* collapses to *, also before a final separator: foo*.*
                        // becomes foo* and dir\*.*\ becomes dir\*\.
                        if (item.EndsWith("*.*"))
                            item = item.Substring(0, item.Length - 2);
                        else if (item.EndsWith("*.*" + _pathSeparator))
                            item = String.Format("{0}{1}", item.Substring(0, item.Length - 3), _pathSeparator);
                        else if (item.EndsWith("*.*" + _pathSeparatorAlt))
                            item = String.Format("{0}{1}", item.Substring(0, item.Length - 3), _pathSeparatorAlt);

                        if (!isRelativePath)
                        {
                            // Absolute terms keep their form only when they start with a drive
                            // letter and colon or with two separators; anything else, such as
                            // foo.txt, gets a *\ prefix so it matches in any directory.
                            if (item.Length < 2 || item[1] != ':' && (!IsPathSeparator(item[0]) || !IsPathSeparator(item[1])))
                                item = "*\\" + item;
                        }
                        else if (hasPathSeparator && item[0] != _pathSeparator) // Avoid ending up with something like "\*\foo\bar.txt" producing wrong results
                            item = "*\\" + item;
                    }

                    terms.Add(item);
                }
            }

            // False when every entry was blank, for example ;; and the regex then stays empty.
            return terms.Count > 0;
        }

		bool TermsToRegex(List<string> terms, out string regex)
		{
			bool ret = true;
			regex = "";

            // The short form is used only when every term starts with *. and has no separator, *
            // or ? after those two characters; a dot is allowed, so *.tar.gz qualifies.
            bool allExtensions = true;
            foreach (var term in terms)
            {
                allExtensions = term.StartsWith("*.") && term.IndexOfAny( new char[] { _pathSeparator, _pathSeparatorAlt, '*', '?' }, 2) < 0;
                if (!allExtensions)
                    break;
            }

            StringBuilder stb = null;
            if (allExtensions)
            {
                // With '/' as the output separator, *.txt;*.log becomes ^[^/]*\.(?:txt|log)$.
                stb = new StringBuilder(@"^[^" + _pathSeparatorPerl.ToString() + @"]*\.(?:");

                var first = true;
                foreach (var term in terms)
                {
                    var extension = new StringBuilder(term, 2, term.Length - 2, term.Length);
                    // Backslash-escapes each special character and steps past the inserted
                    // backslash, so tar.gz becomes tar\.gz.
                    for (int i = 0; i < extension.Length; ++i)
                    {
                        if (IsSpecialCharacter(extension[i]))
                        {
                            extension.Insert(i, '\\');
                            i++;
                        }
                    }

                    if (!first)
                        stb.Append("|");

                    first = false;
                    stb.Append(extension);
                }

                stb.Append(")$");
            }
            else
            {
                stb = new StringBuilder();
                for (int i = 0; i != terms.Count(); ++i)
                {
                    var ignore = string.IsNullOrEmpty(terms[i].Trim());
                    if (!ignore)
                    {
                        var item = terms[i].Trim();

                        StringBuilder term_stb = null;

                        term_stb = new StringBuilder(@"^");

                        // The if statement is a workaround for special commands in add set
                        if (!item.StartsWith("regex:"))
                        {
                            // Set after a * that sits between separators, so that the following
                            // separator, already covered by the emitted group, is skipped.
                            var ends_with_caret = false;

                            for (int j = 0; j < item.Length; ++j)
                            {
                                char prev = j == 0 ? '\0' : item[j - 1];
                                char next = j + 1 < item.Length ? item[j + 1] : '\0';
                                char c = item[j];
                                // Either input separator becomes the output separator before the
                                // checks below.
                                if (IsPathSeparator(c))
                                    c = _pathSeparatorPerl;

                                if (ends_with_caret)
                                {
                                    ends_with_caret = false;
                                }
                                else if (c == '?')
                                {
                                    // ? matches any one character, a separator included.
                                    term_stb.Append('.');
                                }
                                else if (c == '*')
                                {
                                    if (IsPathSeparator(prev, true) && IsPathSeparator(next))
                                    {
                                        // If we have /**/ we append a "maybe anything, but including trailing slash
                                        // Or a beginning slash is optional
                                        // Note that we set ends_with_caret to true here because we're moving past the trailing /
                                        term_stb.AppendFormat("(?:.*{0}|)", _pathSeparatorPerl);
                                        ends_with_caret = true;
                                    }
                                    else
                                        term_stb.AppendFormat("[^{0}]*", _pathSeparatorPerl);
                                }
                                else if (IsSpecialCharacter(c))
                                {
                                    term_stb.AppendFormat(@"{0}{1}", '\\', c);
                                }
                                else
                                {
                                    term_stb.Append(c);
                                }
                            }
                        }
                        else
                        {
                            // A term kept with its regex: prefix goes in raw, only anchored by ^
                            // and $.
                            term_stb.Append(item.Substring(6).Trim());
                        }

                        term_stb.Append("$");

                        if (stb.Length > 0)
                            stb.Append("|");

                        stb.Append(term_stb);
                    }
                }
            }

            if (stb != null && stb.Length > 0)
                regex = stb.ToString();

			return ret;
		}

        bool IsSpecialCharacter(char c)
        {
            // * and ? are absent because the translators handle them as wildcards.
            return (@"\.^$+(){}[]|".IndexOf(c) >= 0);
        }

        /// <summary>
        /// includeNull lets a position outside the string, passed as '\0', count as a separator.
        /// </summary>
        bool IsPathSeparator(char c, bool includeNull = false)
        {
            if (includeNull && c == '\0')
                return true;

            return _pathSeparators.IndexOf(c) >= 0;
        }
    }
}
