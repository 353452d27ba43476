/*
 * Holds one node of the tree with ordered lists of attributes and child elements. Both lists are
 * exposed read-only, so changes go through the methods here, and these set the parent link on each
 * node they add or insert. Names may repeat, and the name-based delete methods remove only the
 * first match.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Zenlelio.DortaRa.InvoluteNX.Common.ZenDocument
{
    [DebuggerDisplay("TZenElement {Name} : Attibutes {_Attributes.Count}; Elements {_Elements.Count}")]
    public class TZenElement : TZenNode, IZenAttributes, IZenElements
    {
        private readonly List<TZenAttribute> _Attributes;

        public IReadOnlyList<TZenAttribute> Attributes => _Attributes;

        private readonly List<TZenElement> _Elements;

        public IReadOnlyList<TZenElement> Elements => _Elements;

        /// <summary>
        /// Protected, so new elements come from AddElement, CloneZenElement or a subclass.
        /// </summary>
        protected TZenElement(TZenElement AParent, string AName) : base(AParent, AName)
        {
            _Attributes = new List<TZenAttribute>();
            _Elements = new List<TZenElement>();
        }

        public TZenAttribute AddAttribute(string AName, object AContent)
        {
            TZenAttribute AAttribute = new TZenAttribute(this, AName, AContent);
            _Attributes.Add(AAttribute);
            return AAttribute;
        }

        public bool DeleteAttribute(string AName)
        {
            int AIndex = _Attributes.FindIndex(attribute => attribute.Name == AName);
            if (AIndex >= 0)
            {
                _Attributes.RemoveAt(AIndex);
                return true;
            }
            return false;
        }

        public TZenElement AddElement(string AName)
        {
            TZenElement AElement = new TZenElement(this, AName);
            _Elements.Add(AElement);
            return AElement;
        }
        /// <summary>
        /// The clone has no parent and repeats each attribute's name and Content. Only with
        /// ADeepCloning are the children cloned recursively and attached through InsertZenElement;
        /// otherwise the clone has no child elements.
        /// </summary>
        public TZenElement CloneZenElement(bool ADeepCloning)
        {
            TZenElement aZenElement = new TZenElement(null, Name);
            foreach (TZenAttribute aZenAttribute in Attributes)
                aZenElement.AddAttribute(aZenAttribute.Name, aZenAttribute.Content);

            if (ADeepCloning)
            {
                foreach (TZenElement zenElement in Elements)
                {
                    TZenElement zenElementClone = zenElement.CloneZenElement(ADeepCloning);
                    aZenElement.InsertZenElement(zenElementClone);
                }
            }

            return aZenElement;
        }

        /// <summary>
        /// Removes only the first child with that name and returns whether one was found.
        /// </summary>
        public bool DeleteElement(string AName)
        {
            int AIndex = _Elements.IndexOf(element => element.Name == AName);
            if (AIndex == -1)
                return false;

            _Elements.RemoveAt(AIndex);

            return true;
        }

        public TZenElement InsertZenElement(TZenElement ANewElement)
        {
            ANewElement.Parent = this;
            _Elements.Add(ANewElement);
            return ANewElement;
        }

        /// <summary>
        /// Puts the new element at the old one's index, so sibling order is kept, and makes this
        /// element its parent. Throws if either argument is null or if the old element is not a
        /// direct child.
        /// </summary>
        public void ReplaceZenElement(TZenElement ANewElement, TZenElement AOldElement)
        {
            if (ANewElement == null)
                throw new Exception($"TZenElement.ReplaceZenElement ANewElement darf nicht null sein {{04B1FE71-BB5D-4F1D-A496-1CCDE5C40723}}");
            if (AOldElement == null)
                throw new Exception($"TZenElement.ReplaceZenElement AOldElement darf nicht null sein {{FE19BB78-15B7-445E-9B6E-FE3023F1D1CD}}");

            int Index = _Elements.IndexOf(AOldElement);
            if (Index == -1)
                throw new Exception($"TZenElement.ReplaceZenElement enthält nicht ANewElement {{82F83C55-8D41-444B-847D-0D016AFC365D}}");
            _Elements.RemoveAt(Index);
            ANewElement.Parent = this;
            _Elements.Insert(Index, ANewElement);
        }

    }
}
