/*
 * Abstract base for properties whose value comes from an enum type; it keeps that type so that
 * Values can list all of its members through Enum.GetValues.
 */
using System;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.XXXCommon
{
    [Obsolete("altes System, nicht mehr verwenden")]
    public abstract class BaseEnumProperty : NumericProperty
    {
        private Type _EnumType;

        public Type EnumType
        {
            get
            {
                return _EnumType;
            }
            protected set
            {
                _EnumType = value;
            }
        }

        /// <summary>
        /// Enum.GetValues throws if EnumType is null or is not an enum type.
        /// </summary>
        public virtual Array Values => Enum.GetValues(EnumType);

        protected BaseEnumProperty(IConverter AConverter, IFormatter AFormatter, Type AEnumType, int ACaptionIndex = -1, int ASymbolIndex = -1)
            : base(AConverter, AFormatter, ACaptionIndex, ASymbolIndex)
        {
            _EnumType = AEnumType;
        }
    }
}
