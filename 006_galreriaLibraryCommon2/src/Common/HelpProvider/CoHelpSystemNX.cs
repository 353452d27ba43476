/*
 * Offers COM clients a factory for the local HTML5 help provider. An exception thrown while
 * building the provider is passed to LoggerStuff.LogException with the caller's logger, and the
 * method then returns null.
 */
using System;
using System.Runtime.InteropServices;

namespace Zenlelio.DortaRa.InvoluteNX.Common.HelpProvider
    {
    [ClassInterface (ClassInterfaceType.None)]
    [Guid ("A5C57575-37BC-452C-B689-A80192A791F8"), ComVisible (true), AutomationProxy (true)]
    public class CoHelpSystemNX : IHelpSystemNX
        {
        public CoHelpSystemNX ()
            {
            }

        public IHelpProviderNX CreateLocalProvider_HTML5 (string ADirectory, string ALanguageCode, string ADefaultLanguageCode, ILoggerNX ALogger)
            {
            try
                {
                return new TLocalHelpProvider_HTML5 (ADirectory, ALanguageCode, ADefaultLanguageCode, ALogger);
                }
            catch (Exception LException)
                {
                LoggerStuff.LogException (ALogger, LException, "creating: 'TLocalHelpProvider_HTML5' failed", "{35B5F01A-E49A-4784-8FB9-85035D56FBDD}", true);
                }

            // Null means construction threw. A missing help directory does not throw; it yields a
            // provider whose Status is IsNotAvailable.
            return null;
            }
        }
    }
