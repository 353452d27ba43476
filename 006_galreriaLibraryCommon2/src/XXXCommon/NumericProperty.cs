/*
 * Abstract base for the properties that convert to and from text. It adds an optional active flag,
 * display indices, converter and formatter references, and a list of attached information items.
 * The derived CopyValue overrides shown here copy their own value and then call this base version,
 * which copies IsActive. Information items are added one at a time and removed by type, and each
 * change raises a notification for Informations.
 */
using System;
using Zenlelio.DortaRa.InvoluteNX.Common;
using System.Collections.ObjectModel;

namespace Zenlelio.DortaRa.InvoluteNX.XXXCommon
{
    [Obsolete("altes System, nicht mehr verwenden")]
    public abstract class NumericProperty : Property
    {
        #region private members

        /// <summary>
        /// A three-state flag; the constructor leaves it null.
        /// </summary>
        private Nullable<Boolean> _IsActive;

        private ObservableCollection<IInformation> _Informations;

        #endregion

        #region public members
        public event EventHandler ErrorChanged;

        /// <summary>
        /// Holt bzw. setzt ob der Parameter in der Simulation eingebunden ist.
        /// </summary>
        public Nullable<Boolean> IsActive
        {
            get
            {
                return _IsActive;
            }
            set
            {
                if (_IsActive != value)
                {
                    _IsActive = value;
                    NotifyPropertyChanged("IsActive");
                    // Changing IsActive also calls OnValueChanged, so an activation change goes
                    // through the same change path as a value change.
                    OnValueChanged();
                }
            }
        }

        public String Name { get; set; }

        /// <summary>
        /// Holt den Anzeigenamen des Property.
        /// </summary>
        public Int32 NameIndex { get; private set; }

        /// <summary>
        /// Holt den Indexwert für das Icon, das neben dem Namen des Property angezeigt wird.
        /// </summary>
        public Int32 SymbolIndex { get; private set; }

        /// <summary>
        /// Konverter für den Wert ins Basisformat.
        /// </summary>
        public IConverter ValueConverter { get; set; }

        /// <summary>
        /// Formatter für die GUI 
        /// </summary>
        public IFormatter ValueFormatter { get; set; }

        /// <summary>
        /// Stays null until the first AddInformation call creates the collection.
        /// </summary>
        public ObservableCollection<IInformation> Informations
        {
            get
            {
                return _Informations;
            }
            private set
            {
                if (_Informations != value)
                {
                    _Informations = value;
                    NotifyPropertyChanged("Informations");
                }
            }
        }

        public abstract Boolean SetValue(String AValue);

        public abstract String GetValue();

        public void ClearInformation(IInformation AInformation)
        {
            if (Informations == null || AInformation == null)
            {
                return;
            }

            Int32 lIndex;
            do
            {
                // The predicate matches items of the same runtime type as AInformation, not the
                // instance itself, so every information of that type is removed; the loop ends
                // once none is found.
                lIndex = Informations.IndexOf(item => item.GetType() == AInformation.GetType());
                if (lIndex >= 0)
                {
                    Informations.RemoveAt(lIndex);
                }
            }
            while (lIndex >= 0);
            // This notification is raised even when nothing was removed.
            NotifyPropertyChanged("Informations");
        }

        public void AddInformation(IInformation ANewInformation)
        {
            if (ANewInformation == null)
            {
                return;
            }

            // Creating the collection through the private setter raises one notification for
            // Informations, and the Add below raises a second one.
            if (Informations == null)
            {
                this.Informations = new System.Collections.ObjectModel.ObservableCollection<IInformation>();
            }

            this.Informations.Add(ANewInformation);
            this.NotifyPropertyChanged("Informations");
        }


        #endregion

        protected void OnErrorChanged()
        {
            if (ErrorChanged != null)
            {
                // The args are EventArgs.Empty here, while the converters and FormatSettings pass
                // null.
                ErrorChanged(this, EventArgs.Empty);
            }
        }

        public virtual bool CopyValue(object ADestination)
        {
            // Any NumericProperty destination is accepted; only IsActive is copied, and the result
            // is true.
            NumericProperty floatProperty = ADestination as NumericProperty;
            if (floatProperty == null)
            {
                return false;
            }
            floatProperty.IsActive = IsActive;
            return true;
        }

        protected NumericProperty(IConverter AConverter, IFormatter AFormatter, int ANameIndex = -1, int ASymbolIndex = -1) 
        {
            NameIndex = ANameIndex;
            SymbolIndex = ASymbolIndex;
            // The field already starts null, so this assignment through the setter finds equal
            // values and raises nothing.
            IsActive = null;
            ValueConverter = AConverter;
             ValueFormatter = AFormatter;
        }
       
    }
}
