/*
 * Event arguments wrapping a single IContentItemAction, set once in the constructor and exposed
 * read-only as Value.
 */
using System;

namespace LanbeNo.Ui.Infrastructure.Events {
    using System.Diagnostics;

	[DebuggerStepThrough]
	public class ContentItemMenuActionEventArgs : EventArgs {
        #region Constructors and Destructors

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="action"></param>
        public ContentItemMenuActionEventArgs(IContentItemAction action) {
            Value = action;
        }

        #endregion

        #endregion

        #region Public Properties

        /// <summary>
        /// The constructor stores the argument as given, so this can be null.
        /// </summary>
        public IContentItemAction Value { get;  }

        #endregion
    }
}
