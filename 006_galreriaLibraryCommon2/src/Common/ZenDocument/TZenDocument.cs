/*
 * Parses and writes a text tree in which each element is a name followed by braces that hold
 * name:value; attributes and nested elements. TZenDocument wraps a single root element.
 * ConvertToZenDocument tokenizes the text and recurses through ReadZenNode, which hands each node
 * to ReadZenElement or ReadZenAttribute depending on the token after its name. ConvertToString
 * walks the tree back out, writing each element's attributes before its child elements. A single
 * TZenIndentionProvider per call carries the nesting depth when indented output is requested.
 */
using System;
using System.Collections.Generic;

namespace Zenlelio.DortaRa.InvoluteNX.Common.ZenDocument
{
    public class TZenDocument : TZenNode, IZenElements
    {
        private TZenElement _RootElement;

        private List<TZenElement> _RootElementList;

        /// <summary>
        /// Lets a document be passed wherever an element is expected; the result is the root
        /// element, not the document node.
        /// </summary>
        public static implicit operator TZenElement(TZenDocument ASourceDocument)
        {
            return ASourceDocument.RootElement;
        }

        public TZenElement RootElement
        {
            get => _RootElement;
            // Assigning a different root clears the list and adds the new root, so Elements holds
            // exactly that one entry; assigning the same instance changes nothing.
            protected set
            {
                if (_RootElement != value)
                {
                    _RootElement = value;
                    _RootElementList.Clear();
                    _RootElementList.Add(_RootElement);
                }
            }
        }

        /// <summary>
        /// Hier steht das RootElement drin
        /// </summary>
        public IReadOnlyList<TZenElement> Elements => _RootElementList;

        /// <summary>
        /// The document node itself is renamed to a backslash, so only the root element keeps the
        /// given name; the list must exist before CreateRootElement because the RootElement setter
        /// clears and fills it.
        /// </summary>
        public TZenDocument(string ARootElementName) : base(null, ARootElementName)
        {
            Name = @"\";
            _RootElementList = new List<TZenElement>();
            CreateRootElement(ARootElementName);
        }

        public TZenElement CreateRootElement(string AName)
        {
            return RootElement = new TZenRootElement(AName);
        }

        /// <summary>
        /// TZenElement's constructor is protected, so this nested subclass is how the document
        /// builds a root with no parent.
        /// </summary>
        protected class TZenRootElement : TZenElement
        {
            public TZenRootElement(string AName) : base(null, AName)
            {
            }
        }
    }

    public static class ZenDocumentExtensions
    {
        private const char LineEnd = '\n';

        /// <summary>
        /// The value runs up to the next ';' or '}', and a trailing ';' is consumed if present. Its
        /// type is chosen in a fixed order: single-quoted text, then long, then double, then the
        /// word null, and anything else throws; for example 5 gives a long, 5.0 a double, 'abc' the
        /// string abc, and an unquoted abc throws.
        /// </summary>
        private static TZenAttribute ReadZenAttribute(Parser AParser, TZenElement AParent, string AName)
        {
            string Content = AParser.GetNextStringToToken(';', '}').Trim();
            AParser.ClearNextTokenIf(@";");
            if (Content.StartsWith(@"'") && Content.EndsWith(@"'"))
            {
                Content = Content.Substring(1, Content.Length - 2);
                return AParent.AddAttribute(AName, Content);
            }

            long LongValue = Utilities.TryParseLong(Content, long.MaxValue);
            if (LongValue != long.MaxValue)
                return AParent.AddAttribute(AName, LongValue);

            double DoubleValue = Utilities.TryParseDouble(Content, double.NaN);
            if (!double.IsNaN(DoubleValue))
                return AParent.AddAttribute(AName, DoubleValue);

            if (Content == @"null")
                return AParent.AddAttribute(AName, null);

            throw new Exception(@"Invalid type for ZEN-Attribute: " + Content);
        }

        /// <summary>
        /// The element is attached to its parent before its body is read; each pass reads one child
        /// node unless '}' comes next, so a{} yields an empty element.
        /// </summary>
        private static TZenElement ReadZenElement(Parser AParser, TZenElement AParent, string AName)
        {
            TZenElement aNewElement = AParent.AddElement(AName);
            do
            {
                if (AParser.PreviewToken() != @"}")
                    ReadZenNode(AParser, aNewElement);
            } while (!AParser.ClearNextTokenIf(@"}"));

            return aNewElement;
        }

        /// <summary>
        /// Each node is a name token followed by a control token: '{' opens an element, ':' starts
        /// an attribute, and anything else throws.
        /// </summary>
        private static TZenNode ReadZenNode(Parser AParser, TZenElement AParent)
        {
            string Name = AParser.GetNextToken();
            string ControlToken = AParser.GetNextToken();

            switch (ControlToken)
            {
                case @"{":
                    return ReadZenElement(AParser, AParent, Name);
                case @":":
                    return ReadZenAttribute(AParser, AParent, Name);
                default:
                    throw new Exception($"Invalid Format, unexpected token: {ControlToken}");
            }
        }

        private static string WriteSubZenAttributes(TZenElement AZenElement, TZenIndentionProvider AZenIndentionProvider)
        {
            if (AZenElement == null)
                return string.Empty;

            AZenIndentionProvider?.Inc();

            string AttributeString = string.Empty;

            foreach (TZenAttribute aZenAttribute in AZenElement.Attributes)
            {
                if (AZenIndentionProvider != null)
                    AttributeString += $"{Environment.NewLine}{AZenIndentionProvider.GetIndention()}";
                AttributeString += $"{aZenAttribute.Name}:{aZenAttribute.ContentToString()};";
            }

            AZenIndentionProvider?.Dec();

            return AttributeString;
        }

        /// <summary>
        /// Writes each child as name{attributes children}, recursing for deeper levels, and
        /// restores the indentation level afterwards so later siblings get the right depth. Without
        /// a provider no whitespace is added: a root R with attribute x=1 and an empty child C
        /// gives R{x:1;C{}}.
        /// </summary>
        private static string WriteSubZenElements(TZenElement AZenElement, TZenIndentionProvider AZenIndentionProvider)
        {
            if (AZenElement == null || AZenElement.Elements.Count == 0)
                return string.Empty;

            string ElementString = string.Empty;

            AZenIndentionProvider?.Inc();

            foreach (TZenElement aZenElement in AZenElement.Elements)
            {
                if (AZenIndentionProvider != null)
                    ElementString += $"{Environment.NewLine}{AZenIndentionProvider.GetIndention()}";

                ElementString += $"{aZenElement.Name}" +
                                 $"{{" +
                                 $"{WriteSubZenAttributes(aZenElement, AZenIndentionProvider)}" +
                                 $"{WriteSubZenElements(aZenElement, AZenIndentionProvider)}" +
                                 $"}}";
            }

            AZenIndentionProvider?.Dec();

            return ElementString;
        }

        private static readonly char[] DelimitersChars = new char[] { ':', ';', '{', '}' };
        private static readonly char[] TrimChars = new char[] { ' ', '\t', '\r', '\n' };
        private static readonly string LineComment = null;

        /// <summary>
        /// Returns null for null input or when the second token isn't '{'; the root's body is read
        /// with the same loop as ReadZenElement.
        /// </summary>
        public static TZenDocument ConvertToZenDocument(this string AContent)
        {
            if (AContent == null)
                return null;

            Parser aParser = new Parser(AContent, DelimitersChars, TrimChars, LineComment, LineEnd);

            string RootZenElementName = aParser.GetNextToken();
            if (aParser.GetNextToken() != @"{")
                return null;

            TZenDocument aZenDocument = new TZenDocument(RootZenElementName);

            do
            {
                if (aParser.PreviewToken() != @"}")
                    ReadZenNode(aParser, aZenDocument.RootElement);
            } while (!aParser.ClearNextTokenIf(@"}"));

            return aZenDocument;
        }

        public static string ConvertToString(this TZenDocument AZenDocument, bool AWithIndention)
        {
            if (AZenDocument == null || AZenDocument.RootElement == null)
                return null;

            TZenIndentionProvider aZenIndentionProvider = AWithIndention ? new TZenIndentionProvider() : null;
            string ZenString = $"{AZenDocument.RootElement.Name}" +
                               $"{{" +
                               $"{WriteSubZenAttributes(AZenDocument.RootElement, aZenIndentionProvider)}" +
                               $"{WriteSubZenElements(AZenDocument.RootElement, aZenIndentionProvider)}" +
                               $"}}";

            return ZenString;
        }
        public static string ConvertToString(this TZenElement AZenElement, bool AWithIndention)
        {
            if (AZenElement == null)
                return null;

            TZenIndentionProvider aZenIndentionProvider = AWithIndention ? new TZenIndentionProvider() : null;
            string ZenString = $"{AZenElement.Name}" +
                               $"{{" +
                               $"{WriteSubZenAttributes(AZenElement, aZenIndentionProvider)}" +
                               $"{WriteSubZenElements(AZenElement, aZenIndentionProvider)}" +
                               $"}}";

            return ZenString;
        }
    }

    public class TZenIndentionProvider
    {
        private int _Level;
        public void Inc() => _Level++;
        public void Dec() => _Level--;
        /// <summary>
        /// Three spaces per level, so level 2 gives six spaces.
        /// </summary>
        public string GetIndention()
        {
            string IndentionString = String.Empty;
            for (int i = 0; i < _Level; i++)
                IndentionString += "   ";

            return IndentionString;
        }

    }

}
