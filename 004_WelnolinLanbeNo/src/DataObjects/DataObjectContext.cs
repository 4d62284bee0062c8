namespace Welnolin.LanbeNo.DataObjects
{
    /// <summary>
    /// Represents a LanbeNo data object context.
    /// </summary>
    public struct DataObjectContext
    {
        /// <summary>
        /// Defines a default <see cref="DataObjectContext"/>.
        /// </summary>
        public static readonly DataObjectContext Default;

        /// <summary>
        /// The raw class and id are kept even when no reference is built, so PointOfViewString can
        /// still show a partial view.
        /// </summary>
        private readonly string m_povObjectClass;
        private readonly string m_povObjectId;

        /// <summary>
        /// This is null for Default and whenever the class or id is null or empty; HasPointOfView
        /// reads only this field.
        /// </summary>
        private DataObjectReference m_PovDor;

        /// <summary>
        /// Gets a flag that indicates if this has a point of view.
        /// </summary>
        public bool HasPointOfView
            => m_PovDor != null;

        /// <summary>
        /// Gets the optional point of view as a serialized <see cref="DataObjectReference"/>.
        /// </summary>
        public DataObjectReference PointOfView
            => m_PovDor;

        /// <summary>
        /// The result is null when the class is null, otherwise "class|id", so class "user" with id
        /// "42" gives "user|42".
        /// </summary>
        internal string PointOfViewString
            => m_povObjectClass == null ? null : $"{m_povObjectClass}|{m_povObjectId}";

        // Initializes this instance of the specified context
        private DataObjectContext(WPContext cx, string objectClass, string objectId)
        {
            m_povObjectClass = objectClass;
            m_povObjectId = objectId;

            // The reference is built only when both parts are present; its own context is the
            // default, so it does not point at a further view.
            if (!string.IsNullOrEmpty(objectClass) && !string.IsNullOrEmpty(objectId))
                m_PovDor = new DataObjectReference(cx: cx, @class: objectClass, id: objectId, cn: null, _cx: default(DataObjectContext));
            else
                m_PovDor = null;
        }

        /// <summary>
        /// [Overrides 'object.ToString']
        /// Returns a culture-sensitive <see cref="string"/> of this instance.
        /// </summary>
        public override string ToString()
            => "POV=" + PointOfViewString;

        /// <summary>
        /// Creates a <see cref="DataObjectContext"/> using a specific point of view.
        /// </summary>
        public static DataObjectContext WithPointOfView(DataObjectReference dataObjectReference)
        {
            // The reference's context, class and id go through the private constructor, which does
            // not check for empty values.
            Constraints.NotNull(dataObjectReference, "DataObjectReference");

            return new DataObjectContext(
                dataObjectReference.Context,
                dataObjectReference.ObjectClass,
                dataObjectReference.ObjectId);
        }

        /// <summary>
        /// Creates a <see cref="DataObjectContext"/> using a specific point of view.
        /// </summary>
        public static DataObjectContext WithPointOfView(WPContext cx, string objectClass, string objectId)
        {
            // All three arguments are checked here, so this overload always yields a context with
            // a point of view.
            Constraints.NotNull(cx, "cx");
            Constraints.NotNullOrEmpty(objectClass, "objectClass");
            Constraints.NotNullOrEmpty(objectId, "objectId");

            return new DataObjectContext(cx, objectClass, objectId);
        }
    }
}
