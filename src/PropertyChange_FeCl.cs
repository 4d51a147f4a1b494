/*
 * Tells the client that a Property changed. The non-generic base says which property changed and
 * uses the PropertyChange message type, and the generic subclass adds the new value of type T.
 */
using BrisaTec;

namespace BrisaTec.Ccg
{
    public class PropertyChange_FeCl : NetMessage
    {
        public Property Property;

        protected PropertyChange_FeCl()
            : base(EMessage.PropertyChange)
        {
        }

        protected PropertyChange_FeCl(Property property)
            : this()
        {
            Property = property;
        }
    }

    public class PropertyChange_FeCl<T> : PropertyChange_FeCl
    {
        public T Value;

        /// <summary>
        /// Calls the protected parameterless base constructor implicitly, so the message type stays
        /// PropertyChange while Property and Value keep their defaults.
        /// </summary>
        private PropertyChange_FeCl()
        {
        }

        public PropertyChange_FeCl(Property property, T value)
            : base(property)
        {
            Value = value;
        }
    }
}
