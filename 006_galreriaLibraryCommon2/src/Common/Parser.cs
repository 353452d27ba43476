/*
 * Splits an expression string into tokens on demand, skipping trim characters and line comments
 * before each token. Each token's start and length are cached by ordinal in two arrays. Stepping
 * back with PushToken, PreviewToken or Reset only moves the ordinal, and a later read replays the
 * cached slice instead of rescanning. The three Get methods share that cache and the scan
 * position, so whichever method first reads an ordinal fixes its text.
 */
using System.Linq;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  using System.Diagnostics;

  [DebuggerDisplay("remaining expression: {_Expression.Substring(_TokenPositions[System.Math.Max(0, NextTokenPosition - 1)])}")]
  public class Parser
  {
    /// <summary>
    /// Returns the start of the token returned last, or -1 before any token has been read.
    /// </summary>
    public int CurrentTokenedPosition
    {
      get
      {
        if (0 <= _NextTokenPosition - 1 && _NextTokenPosition - 1 < _TokenPositions.Length) return _TokenPositions[_NextTokenPosition - 1];
        return -1;
      }
    }

    public string Expression
    {
      get { return _Expression; }
    }

    public int NextTokenPosition
    {
      get { return _NextTokenPosition; }
      set { _NextTokenPosition = value; }
    }

    /// <summary>
    /// Returns the text from the start of the next token on. An ordinal not yet scanned still holds
    /// start 0, so it yields the whole expression.
    /// </summary>
    public string FormulaExpressionExt
    {
      get { return _Expression.Substring(_TokenPositions[_NextTokenPosition]); }
    }

    /// <summary>
    /// Returns the text after the last returned token: after reading "a" from "a:=b" it gives
    /// ":=b". It is empty before any token, past the last ordinal, or when the next token starts at
    /// the end.
    /// </summary>
    public string RemainingExpression
    {
      get
      {
        int tokenIndex = System.Math.Max(0, _NextTokenPosition - 1);
        if(_TokenLength[tokenIndex] == -1) return "";
        if(_TokenPositions.Length <= _NextTokenPosition) return "";
        if (_TokenPositions[_NextTokenPosition] == _Expression.Length) return "";
        return _Expression.Substring(_TokenPositions[tokenIndex] + _TokenLength[tokenIndex]);
      }
    }

    public Parser(string AExpression, char[] ADelimitersChars, char[] ATrimChars, string ALineComment, char ALineEnd) {
      _DelimitersChars = ADelimitersChars;
      _TrimChars = ATrimChars;
      _LineComment = ALineComment;
      _LineEnd = ALineEnd;
      Reinit(AExpression);
    }

    protected void Reinit(string AExpression) {
      _Expression = AExpression;
      _CurrentPosition = 0;
      // Length + 1 slots allow one token per character plus a final empty token. A length of -1
      // marks a slot not yet scanned.
      _TokenPositions = new int[AExpression.Length + 1];
      _TokenLength = new int[AExpression.Length + 1];
      for (int TokPos = 0; TokPos < _TokenLength.Length; TokPos++)
        _TokenLength[TokPos] = -1;
      _NextTokenPosition = 0;
    }

    /// <summary>
    /// Keeps the cached tokens, so reading again replays the same slices; only Reinit clears them.
    /// </summary>
    public void Reset() {
      _CurrentPosition = 0;
      _NextTokenPosition = 0;
    }

    private bool SkipComment() {
      if (string.IsNullOrEmpty(_LineComment)) return false;
      if (CurrentStartsWith(_LineComment)) {
        // Stops on the line-end character itself, not after it. That character is skipped only if
        // it is also a trim character.
        int LineEndPos = _Expression.IndexOf(_LineEnd, _CurrentPosition);
        _CurrentPosition = LineEndPos == -1 ? _Expression.Length : LineEndPos;
        return true;
      }
      return false;
    }

    private bool SkipTrimChars() {
      bool Rslt = false;
      while (_CurrentPosition < _Expression.Length) {
        if (!_TrimChars.Contains(_Expression[_CurrentPosition])) break;
        Rslt = true;
        _CurrentPosition++;
      }
      return Rslt;
    }

    private bool CurrentStartsWith(string AValue) {
      if (string.IsNullOrEmpty(AValue)) return false;
      return string.CompareOrdinal(_Expression, _CurrentPosition, AValue, 0, AValue.Length) == 0;
    }

    public void SkipTrimCharsAndComments() {
      // Repeats because trim characters may be followed by another comment.
      do {
        SkipTrimChars();
      } while (SkipComment());
    }

    public string GetNextToken() {
      // Returns null only once every slot is used. At the end of the text, an empty token of
      // length 0 comes first.
      if (_TokenPositions.Length <= _NextTokenPosition) return null;
      if (_TokenLength[_NextTokenPosition] == -1) {
        SkipTrimCharsAndComments();
        _TokenPositions[_NextTokenPosition] = _CurrentPosition;
        _CurrentPosition = _Expression.IndexOfAny(_DelimitersChars, _TokenPositions[_NextTokenPosition]);
        if (_CurrentPosition == -1) _CurrentPosition = _Expression.Length;
        _TokenLength[_NextTokenPosition] = _CurrentPosition - _TokenPositions[_NextTokenPosition];
        // A zero length means the token starts on a delimiter, which becomes a one-character
        // token, or two characters for the listed operators. With delimiters ':' and '=', "a:=b"
        // yields "a", ":=", "b", then "".
        if (_TokenLength[_NextTokenPosition] == 0 && _CurrentPosition < _Expression.Length) {
          _TokenLength[_NextTokenPosition] = 1;
          if (CurrentStartsWith("<>") || CurrentStartsWith("!=") || CurrentStartsWith(">=") || CurrentStartsWith("<=") || CurrentStartsWith(":=")) 
            _TokenLength[_NextTokenPosition] = 2;
          _CurrentPosition = _TokenPositions[_NextTokenPosition] + _TokenLength[_NextTokenPosition];
        }
      }
      _NextTokenPosition++;
      return _Expression.Substring(_TokenPositions[_NextTokenPosition - 1], _TokenLength[_NextTokenPosition - 1]);
    }

    public string GetNextStringToToken(params char[] AExclusivTokens) {
      if (_TokenPositions.Length <= _NextTokenPosition) return null;
      if (_TokenLength[_NextTokenPosition] == -1) {
        _TokenPositions[_NextTokenPosition] = _CurrentPosition;
        // No trim or comment skipping happens here. The stop character is not consumed, so the
        // next read starts on it.
        _CurrentPosition = _Expression.IndexOfAny(AExclusivTokens, _TokenPositions[_NextTokenPosition]);
        if (_CurrentPosition == -1) _CurrentPosition = _Expression.Length;
        _TokenLength[_NextTokenPosition] = _CurrentPosition - _TokenPositions[_NextTokenPosition];
      }
      _NextTokenPosition++;
      return _Expression.Substring(_TokenPositions[_NextTokenPosition - 1], _TokenLength[_NextTokenPosition - 1]);
    }

    public string GetNextStringToMatchingClamp() {
      if (_TokenPositions.Length <= _NextTokenPosition) return null;
      if (_TokenLength[_NextTokenPosition] == -1) {
        _TokenPositions[_NextTokenPosition] = _CurrentPosition;
        int MatchingClampPos = _Expression.FindMatchingClamp(_TokenPositions[_NextTokenPosition], '(', ')', 1);
        _CurrentPosition = MatchingClampPos;
        // If no matching ')' is found (-1), the rest of the text becomes the token.
        if (_CurrentPosition == -1) _CurrentPosition = _Expression.Length;
        _TokenLength[_NextTokenPosition] = _CurrentPosition - _TokenPositions[_NextTokenPosition];
      }
      _NextTokenPosition++;
      return _Expression.Substring(_TokenPositions[_NextTokenPosition - 1], _TokenLength[_NextTokenPosition - 1]);
    }

    public void PushToken(string AToken) {
      // A null token did not advance the ordinal, so it must not step back.
      if(AToken != null) _NextTokenPosition--;
    }

    public string PreviewToken() {
      string Rslt = GetNextToken();
      if (Rslt != null) _NextTokenPosition--;
      return Rslt;
    }

    public void ClearPreviewToken() {
      GetNextToken();
    }

    /// <summary>
    /// Consumes the next token only if it is in the list; otherwise the token is pushed back.
    /// </summary>
    public bool ClearNextTokenIf(string[] ATokens) {
      string Rslt = GetNextToken();
      if (ATokens.Contains(Rslt)) return true;
      PushToken(Rslt);
      return false;
    }

    public bool ClearNextTokenIf(string AToken) {
      string Rslt = GetNextToken();
      if (AToken.Equals(Rslt)) return true;
      PushToken(Rslt);
      return false;
    }

    private readonly char[] _DelimitersChars;
    private readonly char[] _TrimChars;
    private readonly string _LineComment;
    private readonly char _LineEnd;
    private string _Expression;
    private int[] _TokenPositions;
    private int[] _TokenLength;
    private int _CurrentPosition = -1;
    private int _NextTokenPosition;
  }
}
