/*
 * Holds a language context that supplies localized strings and culture, and installs itself into a
 * WPF resource dictionary tree under a key. Register writes the instance into the root dictionary
 * and, recursively, into every merged dictionary. UI code holding the instance is notified through
 * ContextChanged whenever LanguageContext is reassigned. Without a context, lookups return the
 * caller's default text and CultureInfo is null.
 */
using System.Windows;
using System.Text;
using System;
using System.Globalization;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public class TLanguageResource : ILanguageContext
    {
        #region Fields

        private TLanguageContext _LanguageContext;

        #endregion

        #region Methods

        /// <summary>
        /// Registriert die LanguageResource im RootResourceDictionary und in allen Unterdictionaries.
        /// </summary>
        /// <param name="ARootResourceDictionary"> Das RootResourceDictionary </param>
        /// <param name="ALanguageResource"> Instanz von LanguageResource</param>
        /// <param name="AName"> Unter welcher Name wird LanguageResource registriert</param>
        /// <returns>Anzahl der Überschreibungen</returns>
        /// <exception cref="Exception"></exception>
        public static int Register(ResourceDictionary ARootResourceDictionary, TLanguageResource ALanguageResource, string AName = "Language")
        {
            int counter = 0;
            if (ARootResourceDictionary is null)
                return counter;

            bool name_usage = false;

            // Keys are compared by their ToString text, so a non-string key whose text equals
            // AName also counts as a match.
            foreach (var key in ARootResourceDictionary.Keys)
            {
                name_usage = key.ToString() == AName;
                
                if (name_usage)
                    break;
            }

            if (name_usage)
            {
                // An existing entry is replaced only when it already holds a TLanguageResource.
                // Any other value under the name throws, and dictionaries handled before that
                // point stay updated.
                if (ARootResourceDictionary[AName] is TLanguageResource)
                {
                    ARootResourceDictionary[AName] = ALanguageResource;
                    counter++;
                }
                else
                {
                    throw new Exception($"{{C345F320-7118-4DFF-B17F-FF9910FFB457}} '{nameof(TLanguageResource)}' type collision ");
                }
            }
            else
            {
                ARootResourceDictionary.Add(AName, ALanguageResource);
                counter++;
            }

            // The count adds one for each dictionary where the entry was added or replaced. For
            // example, a root with two merged dictionaries and no existing entries returns 3.
            foreach (ResourceDictionary resource in ARootResourceDictionary.MergedDictionaries)
                counter += Register(resource, ALanguageResource, AName);

            return counter;
        }
        #endregion

        #region Events
        /// <summary>
        /// Eine Änderung der Sprache kann per Ereignis gemeldet werden. Die Oberfläche muss hierzu die Events
        /// der wichtigen TLanguageResource abonnieren.
        /// </summary>
        public event EventHandler<TLanguageContextChangedArgs> ContextChanged;
        #endregion

        #region Constructors
        /// <summary>
        /// Initialisiert die Sprachresource.
        /// </summary>
        public TLanguageResource()
        {
            _LanguageContext = null;
        }

        public TLanguageResource(TLanguageContext ALanguageContext)
        {
            _LanguageContext = ALanguageContext;
        }
        #endregion

        #region XAML specific
        public TLanguageContext LanguageContext
        {
            get => _LanguageContext;
            set
            {
                _LanguageContext = value;
                // Raised after each assignment, even when the same context is set again; the
                // constructors set the field directly and raise nothing.
                ContextChanged?.Invoke(this, new TLanguageContextChangedArgs(this));
            }
        }

        #endregion
        public CultureInfo CultureInfo
        {
            get
            {
                return _LanguageContext?.CultureInfo;
            }
        }

        public string GetString(int AResID,
                                string ADefaultText = "")
        {
            // With no context, the default text is returned unchanged.
            if (_LanguageContext == null)
                return ADefaultText;

            return _LanguageContext.GetString(AResID, ADefaultText);
        }
    }
}
