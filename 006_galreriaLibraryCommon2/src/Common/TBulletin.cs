/*
 * Carries a message from a sender together with a priority, a text resource ID, a fallback text
 * and optional format arguments. The constructors differ only in how they fill the argument array.
 * GetMessage later resolves the text through a language context and inserts the arguments.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    #region Using Directives

    using System.Text;

    #endregion

    /// <summary>
    /// Message to pass between logger, evaluation and application
    /// </summary>
    public class TBulletin
    {
        #region Private Fields
        /// <summary>
        /// Format arguments for GetMessage. Null means the text is used as it is; the matching
        /// constructor builds a one- or two-element array.
        /// </summary>
        object[] _Parameters;
        #endregion

        #region IBulletin Member
        /// <summary>
        /// Sender of the Bulletin
        /// </summary>
        public object Source { get; protected set; }

        /// <summary>
        /// 'Priority', how much important is this Message
        /// </summary>
        public TBulletinPriority Priority { get; protected set; }

        public int TextResID { get; protected set; }

        public string DefaultText { get; protected set; }
        #endregion

        #region Konstruktion
        public TBulletin(object ASource, TBulletinPriority APriority, int ATextResID, string ADefaultText)
        {
            _Parameters = null;
            Source = ASource;
            Priority = APriority;
            TextResID = ATextResID;
            DefaultText = ADefaultText;
        }

        public TBulletin(object ASource, TBulletinPriority APriority, int ATextResID, string ADefaultText, object AParameter)
        {
            _Parameters = new object[1];
            _Parameters[0] = AParameter;
            Source = ASource;
            Priority = APriority;
            TextResID = ATextResID;
            DefaultText = ADefaultText;
        }

        public TBulletin(object ASource, TBulletinPriority APriority, int ATextResID, string ADefaultText, object AParameter1, object AParameter2)
        {
            _Parameters = new object[2];
            _Parameters[0] = AParameter1;
            _Parameters[1] = AParameter2;
            Source = ASource;
            Priority = APriority;
            TextResID = ATextResID;
            DefaultText = ADefaultText;
        }

        public TBulletin(object ASource, TBulletinPriority APriority, int ATextResID, string ADefaultText, object[] AParameters)
        {
            // Stores the caller's array itself, not a copy, so later changes to it show up in
            // GetMessage. Passing null behaves like the constructor without parameters.
            _Parameters = AParameters;
            Source = ASource;
            Priority = APriority;
            TextResID = ATextResID;
            DefaultText = ADefaultText;
        }
        #endregion

        #region public methods
        /// <summary>
        /// interpret the Bulletin and create the appropriate message
        /// </summary>
        /// <param name="ALanguageContext">Language Context used for the message</param>
        /// <returns>ready to post message</returns>
        public virtual string GetMessage(ILanguageContext ALanguageContext)
        {
            // Without arguments the text skips string.Format, so literal braces in it survive.
            // With arguments the placeholders are filled by position, e.g. "Value {0} above {1}"
            // with 3 and 5 gives "Value 3 above 5".
            if (_Parameters == null)
            {
                return ALanguageContext.GetString(TextResID, DefaultText);
            }
            return string.Format(ALanguageContext.GetString(TextResID, DefaultText), _Parameters);
        }
        #endregion
    }
}
