namespace LanbeNo.Ui.Infrastructure.Events {
    using System;

    /// <summary>
    /// Describes a changed setting. The raw value is kept as an object, and the GetValueAs helpers
    /// read it with fixed fallbacks instead of throwing.
    /// </summary>
    public class SettingChangedEventArgs : EventArgs {
        #region Constructors and Destructors

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="key"></param>
        /// <param name="name"></param>
        /// <param name="state"></param>
        /// <param name="value"></param>
        public SettingChangedEventArgs(String key, String name, SettingStateChange state, Object value = null) {
            // The key and the name are stored as given; neither is checked for null or empty.
            Key = key;
            Name = name;
            State = state;
            // A null value is allowed and is the default, and HasValue then reports false.
            m_value = value;
        }

        #endregion

        #endregion

        #region Public Methods

        /// <summary>
        /// Tries to convert the value into a <see cref="String"/>
        /// </summary>
        /// <returns></returns>
        public String GetValueAsString() {
            // The value is returned only if it is already a string. Any other type, such as a
            // boxed int, gives null, and no ToString conversion is done.
            return GetValueAsString(ref m_value);
        }

        /// <summary>
        /// Tries to convert the value into a <see cref="Int32" />
        /// </summary>
        /// <returns></returns>
        public Int32 GetValueAsInt32() {
            // Returns Int32.MinValue when the value is not a string or does not parse. Example:
            // "42" gives 42, while a boxed 42 or "abc" gives Int32.MinValue.
            return GetValueAsInt32(ref m_value);
        }

        /// <summary>
        /// Tries to convert the value into a <see cref="Double" />
        /// </summary>
        /// <returns></returns>
        public Double GetValueAsDouble() {
            // Returns Double.NaN on failure, so callers must test with Double.IsNaN, because NaN
            // == NaN is false.
            return GetValueAsDouble(ref m_value);
        }

        /// <summary>
        /// Tries to convert the value into a <see cref="Boolean" />
        /// </summary>
        /// <returns></returns>
        public Boolean GetValueAsBool() {
            // Returns false on failure, so a missing value cannot be told apart from "False".
            // Example: "true" gives true, while null or "yes" gives false.
            return GetValueAsBool(ref m_value);
        }

        /// <summary>
        /// Tries to convert the value into a <see cref="Object" />
        /// </summary>
        /// <returns></returns>
        public T GetValueAsT<T>() {
            // This is a direct cast with no conversion. A string value such as "5" read as int
            // gives default(int), which is 0.
            return GetValueAsT<T>(ref m_value);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Tries to convert the value into a <see cref="String"/>
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private String GetValueAsString(ref Object value) {
            // The ref parameter is never assigned here, so the stored value is left unchanged.
            return value as String;
        }

        /// <summary>
        /// Tries to convert the value into a <see cref="Int32" />
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private Int32 GetValueAsInt32(ref Object value) {
            String s = GetValueAsString(ref value);

            // Whitespace is filtered out before parsing. Int32.TryParse uses the current culture,
            // so the same text can parse differently on other machines.
            if (String.IsNullOrWhiteSpace(s) || !Int32.TryParse(s, out Int32 retVal)) {
                // Int32.MinValue marks failure; an actual setting of Int32.MinValue reads the same
                // way.
                retVal = Int32.MinValue;
            }

            return retVal;
        }

        /// <summary>
        /// Tries to convert the value into a <see cref="Double" />
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private Double GetValueAsDouble(ref Object value) {
            String s = GetValueAsString(ref value);

            // Double.TryParse follows the current culture's decimal separator. Example: "1.5" can
            // fail or be read differently where a comma is the separator.
            if (String.IsNullOrWhiteSpace(s) || !Double.TryParse(s, out Double retVal)) {
                retVal = Double.NaN;
            }

            return retVal;
        }

        /// <summary>
        /// Tries to convert the value into a <see cref="Boolean" />
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private Boolean GetValueAsBool(ref Object value) {
            String s = GetValueAsString(ref value);

            // Boolean.TryParse accepts only "True" or "False" in any case, with surrounding
            // whitespace allowed; "1" and "0" fail.
            if (String.IsNullOrWhiteSpace(s) || (!Boolean.TryParse(s, out Boolean retVal))) {
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Tries to convert the value into a <see cref="Object" />
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private T GetValueAsT<T>(ref Object value) {
            T retVal;

            // default(T) is the fallback both when the value is null and when the cast fails. For
            // value types that is 0 or false, so callers cannot tell it from a real value.
            retVal = default(T);

            // Skipping the cast when the value is null avoids a NullReferenceException when
            // unboxing into a value type.
            if (value != null) {
                try {
                    // An unboxing cast needs the exact boxed type. Example: a boxed int read as
                    // long throws, and the catch below then returns 0.
                    retVal = (T)value;
                } catch {
                    // Any failed cast is swallowed here, so callers never see an
                    // InvalidCastException.
                    retVal = default(T);
                }
            }

            return retVal;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// The setters are private, so only the constructor sets these values.
        /// </summary>
        public String Key { get; private set; }

        public String Name { get; private set; }

        /// <summary>
        /// The <see cref="SettingItem.Value" />
        /// </summary>
        public Object Value {
            // This is the raw stored object, exposed without any conversion.
            get { return m_value; }
        }

        /// <summary>
        /// Value is of non-null
        /// </summary>
        public Boolean HasValue {
            // This is true for any non-null value, including an empty string.
            get { return m_value != null; }
        }

        /// <summary>
        /// The <see cref="SettingStateChange" /> of what has caused this to be
        /// raised.
        /// </summary>
        public SettingStateChange State { get; private set; }

        #endregion

        #region Private Data Members

        /// <summary>
        /// This is not readonly because it is passed by ref to the private helpers, which never
        /// assign to it.
        /// </summary>
        private Object m_value;

        #endregion
    }
}
