using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg {
    /// <summary>
    /// Class to encapsulate the arguemnts for our Changed events so we can generically
    /// handle iteem updates in our UI.
    /// </summary>
    public class PropertyChangedArgs : EventArgs {
        #region Public Properties

        /// <summary>
        /// The name of the property that changed.
        /// </summary>
        public readonly string PropertyName;

        #endregion

        #region Constructor/Initializer

        /// <summary>
        /// Constructor to create a new event argument class so that our item UI prefabs
        /// can regenerically handle an item changing.
        /// </summary>
        public PropertyChangedArgs(string propertyName) {
            PropertyName = propertyName;
        }

        #endregion
    }

    /// <summary>
    /// Class to encapsulate the arguments for our CollectionChanged event so that our
    /// item prefab UI can properly handle the change.
    /// </summary>
    public class CollectionChangedArgs : EventArgs {
        #region Member Properties

        /// <summary>
        /// The type of change to the collection that we detected.
        /// </summary>
        public readonly CollectionChangeType Type;

        #endregion

        #region Constructor and Initializer

        /// <summary>
        /// Event arguments for notification that a collection that we hold has changed.
        /// </summary>
        public CollectionChangedArgs(CollectionChangeType changeType) {
            Type = changeType;
        }

        #endregion
    }

    /// <summary>
    /// Class that server objects should extend if they want to have the Property and
    /// Collection changed notification handling.
    /// </summary>
    public static class PropertyChangedUtil {
        /// <summary>
        /// Raise a changed event if value is different.
        /// </summary>
        /// 
        /// <param name="sender">object raising the event.</param>
        /// <param name="handler">event handler to raise on change.</param>
        /// <param name="field">the backing field holding old value</param>
        /// <param name="value">the new value for the field</param>
        /// <param name="comparer">comparer returning true when the values are equal</param>
        /// <param name="propertyName">the name of the property that has changed.</param>
        /// 
        /// <returns>true if the source was updated, false otherwise</returns>
        public static bool RaiseIf<T>(object sender, EventHandler<PropertyChangedArgs> handler, ref T field, T value, Func<T, T, bool> comparer, string propertyName) {
            // Here the comparer returns true when the values are equal, so a true result means
            // there is no change and no event.
            if (comparer(field, value)) {
                return false;
            }

            // The field is assigned before the handler runs, so handlers reading the property see
            // the new value.
            field = value;
            if (handler != null) {
                handler(sender, new PropertyChangedArgs(propertyName));
            }

            return true;
        }

        /// <summary>
        /// Raise a changed event if value is different, using the default comparer.
        /// </summary>
        /// <param name="sender">object raising the event.</param>
        /// <param name="handler">event handler to raise on change.</param>
        /// <param name="field">the backing field holding old value</param>
        /// <param name="value">the new value for the field</param>
        /// <param name="propertyName">the name of the property that has changed.</param>
        /// 
        /// <returns>true if the source was updated, false otherwise</returns>
        public static bool RaiseIf<T>(object sender, EventHandler<PropertyChangedArgs> handler, 
            ref T? field, T? value, string propertyName) where T : struct {
            // A change is when both values are set and differ, or when only one is null. Two
            // nulls, or equal values, produce no event.
            if ((field.HasValue && value.HasValue &&
                 !EqualityComparer<T>.Default.Equals(field.Value, value.Value)) ||
                field.HasValue != value.HasValue) {
                field = value;
                if (handler != null) {
                    handler(sender, new PropertyChangedArgs(propertyName));
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks whether the computed value has changed from the old value, and raises the event if so
        /// </summary>
        /// 
        /// <param name="sender">object raising the event.</param>
        /// <param name="handler">event handler to raise on change.</param>
        /// <param name="oldValue">The old value of the computed property</param>
        /// <param name="newValue">the new value of the computed property</param>
        /// <param name="comparer">comparer returning true when the values are equal</param>
        /// <param name="propertyName">the name of the property that has changed.</param>
        /// 
        /// <returns>true if the value changed, false otherwise</returns>
        public static bool RaiseIfComputedChanged<T>(object sender, EventHandler<PropertyChangedArgs> handler,
            T oldValue, T newValue, Func<T, T, bool> comparer, string propertyName) {
            // Nothing is stored here. The caller owns the old value and must update it itself, or
            // the event repeats on every call.
            if (!comparer(oldValue, newValue)) {
                if (handler != null) {
                    handler(sender, new PropertyChangedArgs(propertyName));
                }

                return true;
            }

            return false;
        }
    }
}
