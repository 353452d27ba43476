/*
 * Maps numeric help IDs to HTML page paths read from js/helpids.json in a language subdirectory of
 * a help root, and opens the page for an ID. The constructor loads the requested language's index
 * first, then loads the default language's index only to fill IDs that are still missing, and
 * picks an index.html fallback page. LoadIndexDirectory parses one index file into the shared
 * _HelpIndex, and Show looks IDs up there and starts a process on the path. Status becomes
 * IsRunning only when at least one entry was loaded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Linq;

namespace Zenlelio.DortaRa.InvoluteNX.Common.HelpProvider
    {
    public class TLocalHelpProvider_HTML5 : IHelpProviderNX
        {
        private readonly static char[] _DelimitersChars = new char[] { ' ', ':', ',', ';', '\n', '{', '}', '"' };

        private readonly static char[] _TrimChars = new char[] { ' ', '"', '\t', '\r', '\n' };

        private readonly static string _LineComment = "//";

        private readonly static char _LineEnd = '\n';

        private readonly ILoggerNX Logger;

        public HelpProviderStatus Status { get; protected set; }

        private readonly Dictionary<int, string> _HelpIndex;

        /// <summary>
        /// Page opened for IDs that have no entry; the constructor chooses it once from up to three
        /// index.html candidates.
        /// </summary>
        private readonly string _HelpDefaultPage;

        public TLocalHelpProvider_HTML5 (string ADirectory, string ALanguageCode, string ADefaultLanguageCode, ILoggerNX ALogger)
            {
            this.Status = HelpProviderStatus.IsNotInitialized;

            this.Logger = ALogger;

            this._HelpIndex = new Dictionary<int, string> ();

            // check for directory

            if (!Directory.Exists (ADirectory))
                {
                this.Logger?.Error ($"help directory: '{ADirectory}' not found");

                this.Status = HelpProviderStatus.IsNotAvailable;
                return;
                }

            // Keeps only entries that are exactly two lowercase letters, a dash and two uppercase
            // letters, such as 'de-DE'; other subdirectories are never used as language
            // directories.
            var languageDirs = IOCommen.GetAllSubDirectories (ADirectory, true).Where (dirName => Regex.IsMatch (dirName, @"^[a-z]{2}-[A-Z]{2}$")).ToList ();

            // loading index file

            string getSubLanguageDirectory (IList<string> aSubDirs, string aLanguageCode)
                {
                var subDirsFiltered = aSubDirs.Where (dirName => String.Compare (dirName, aLanguageCode, true, CultureInfo.InvariantCulture) == 0);

                // With no exact, case-insensitive match, the first three characters are used as a
                // prefix, so 'de-AT' becomes 'de-' and can pick 'de-DE'. Codes shorter than three
                // characters get no prefix search.
                if (subDirsFiltered.Count () == 0 && aLanguageCode.Length >= 3)
                    {
                    // maybe just the language code is significant

                    aLanguageCode = aLanguageCode.Substring (0, 3);

                    subDirsFiltered = aSubDirs.Where (dirName => dirName.StartsWith (aLanguageCode, true, CultureInfo.InvariantCulture));
                    }
                // No match yields an empty string, and Path.Combine then points at the help root
                // itself, e.g. ADirectory/js/helpids.json.
                return subDirsFiltered.FirstOrDefaultIfEmpty (null) ?? String.Empty;
                }

            var languageDir = getSubLanguageDirectory (languageDirs, ALanguageCode);

            this.LoadIndexDirectory (Path.Combine (ADirectory, languageDir), Path.Combine ("js", "helpids.json"), false);

            if (this._HelpIndex.Count () == 0)
                this.Logger?.Warn ($"help index of language: '{ALanguageCode}' is empty");

            // The comparison is case-sensitive, so this also warns when only the case differs or
            // when no directory was found and languageDir is empty.
            if (ALanguageCode != languageDir)
                this.Logger?.Warn ($"help language: '{ALanguageCode}' falls back to: '{languageDir}'");

            this._HelpDefaultPage = Path.Combine (ADirectory, languageDir, "index.html");

            // fill up with default language

            languageDir = getSubLanguageDirectory (languageDirs, ADefaultLanguageCode);

            // Passing true only adds IDs that are still missing, and it suppresses the
            // duplicate-ID warning that overlap with the first language would otherwise raise.
            this.LoadIndexDirectory (Path.Combine (ADirectory, languageDir), Path.Combine ("js", "helpids.json"), true);

            // The count covers both loads together, so this warns only if neither language
            // contributed an entry.
            if (this._HelpIndex.Count () == 0)
                this.Logger?.Warn ($"help index of language: '{ADefaultLanguageCode}' is empty");

            if (ADefaultLanguageCode != languageDir)
                this.Logger?.Warn ($"default help language: '{ADefaultLanguageCode}' falls back to: '{languageDir}'");

            // The default page is taken from the requested language, then the default language,
            // then the help root; the last candidate is used without an existence check.
            if (!File.Exists (this._HelpDefaultPage))
                this._HelpDefaultPage = Path.Combine (ADirectory, languageDir, "index.html");

            // fallback default page

            if (!File.Exists (this._HelpDefaultPage))
                this._HelpDefaultPage = Path.Combine (ADirectory, "index.html");


            this.Status = (this._HelpIndex.Count () == 0) ? HelpProviderStatus.IsNotAvailable : HelpProviderStatus.IsRunning;
            }

        private void LoadIndexDirectory (string ARootPath, string AHelpIndexFile, bool AFillUpByDefault)
            {
            string lHelpIndexContent;

            try
                {
                // Any read failure, including a missing language directory, logs an error and
                // leaves the index unchanged.
                lHelpIndexContent = File.ReadAllText (Path.Combine (ARootPath, AHelpIndexFile));
                }
            catch (Exception)
                {
                this.Logger?.Error ("can not access help index file - {C7EB2ADE-EFA5-432A-9906-CEAD0C96CD69}");
                return;
                }

            var lParser = new Parser (lHelpIndexContent, _DelimitersChars, _TrimChars, _LineComment, _LineEnd);


            // The token sequence checked is: helpids, =, {, then id : link pairs separated by
            // commas, then } and ;.
            if (lParser.GetNextToken () != "helpids")
                {
                this.Logger?.Error ("help index is invalid (syntax: 'helpids') - {D6A9E7BE-0B25-49D9-BA01-B06CA19CA1BC}");
                return;
                }

            if (!lParser.ClearNextTokenIf ("=") || !lParser.ClearNextTokenIf ("{"))
                {
                this.Logger?.Error ("help index is invalid (syntax: '={') - {B9353D9C-D909-4837-8A2D-7CA52C391774}");
                return;
                }

            // At least one pair is read. On a syntax error the method returns early, but entries
            // added before the error stay in the index; a trailing comma, for example, makes the
            // next token fail the int parse.
            do
                {
                if (!int.TryParse (lParser.GetNextToken (), out int id))
                    {
                    this.Logger?.Error ("help index is invalid (syntax: 'id') - {F73A60FC-9F54-4D10-A4D4-FE8F8E0AB44C}");
                    return;
                    }

                if (!lParser.ClearNextTokenIf (":"))
                    {
                    this.Logger?.Error ("help index is invalid (syntax: ':') - {0DD6AEBF-168D-4221-BE87-3ACC018D42FF}");
                    return;
                    }

                var lLink = lParser.GetNextToken ();
                lLink = Path.Combine (ARootPath, lLink);

                // HTML5 only

                if (!lLink.EndsWith (".html"))
                    {
                    this.Logger?.Error ("help index file contains reference to non-html file: '" + id.ToString () + "' - discontinue loading");
                    return;
                    }

                // The first occurrence of an ID wins, both within one file and across the two
                // language loads.
                if (!this._HelpIndex.ContainsKey (id))
                    this._HelpIndex.Add (id, lLink);
                else
                    if (!AFillUpByDefault) this.Logger?.Warn ("help index file contains ambiguous id: '" + id.ToString () + "'");
                }
            while (lParser.ClearNextTokenIf (","));

            // A missing closing '};' only raises a warning; the entries read so far are kept.
            if (!lParser.ClearNextTokenIf ("}") || !lParser.ClearNextTokenIf (";"))
                this.Logger?.Warn ("help index is invalid - closing '};' is missing");
            }

        public void Show (int AHelpID)
            {
            // HTML5 only

            if (!this._HelpIndex.TryGetValue (AHelpID, out string lPath))
                {
                lPath = this._HelpDefaultPage;
                this.Logger?.Warn ("help page with id: '" + AHelpID.ToString () + "' is missing");
                }

            // Unknown IDs fall back to _HelpDefaultPage with a warning, and the path is handed to
            // Process.Start as it is.
            Process.Start (lPath);
            }
        }
    }
