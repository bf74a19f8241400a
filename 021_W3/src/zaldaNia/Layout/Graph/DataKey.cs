using System;
using zaldaNia.Annotations;

namespace zaldaNia.Layout.Graph
{
    /// <summary>
    /// The <see cref="DataKey{TValue}"/> is used to retrieve additional data in layout implementations.<br/>
    /// The key value is equal with the other key value in case both have the same <see cref="Id"/>; keys without an
    /// <see cref="Id"/> are only equal to themselves.
    /// </summary>
    /// <typeparam name="TValue">The value type of the data mapping</typeparam>
    public abstract class DataKey<TValue>
    {
        private readonly object id;
        private readonly int hashCodeCore;
        private string idCore;
        private readonly TValue fallbackValue;

        /// <summary>
        /// A null id gets a fresh object as identity, so keys created without an id are only equal
        /// to themselves.
        /// </summary>
        internal DataKey([CanBeNull] string id = null, [CanBeNull] TValue fallbackValue = default(TValue))
        {
            Id = id;
            this.id = Id ?? new object();
            this.fallbackValue = fallbackValue;
            // The hash is computed once from the string id or the identity object, matching the
            // equality rule so keys with the same id hash alike.
            hashCodeCore = this.id.GetHashCode();
        }

        /// <summary>
        /// Gets the value that serves as the unique identifier, which determines the equals-method's return value.
        /// By default, this is null which causes the default implementation to pass the object identity on to <see cref="DataKey{TValue}.KeyEquals"/>.
        /// </summary>
        [CanBeNull]
        public string Id
        {
            get { return idCore;}
            private set
            {
                idCore = value;
            }
        }

        /// <summary>
        /// The fallback value for this key.
        /// </summary>
        [CanBeNull]
        internal TValue FallbackValue { get { return fallbackValue; } }

        internal DataKeyMapFactory<TValue> MapFactory => new DataKeyMapFactory<TValue>(fallbackValue);

        /// <summary>
        /// Decides the equality of the two keys. This default implementation delegates to <see cref="object.Equals(object)"/> if no Id has been set, else
        /// to <see cref="string.Equals(string,string)"/>.
        /// </summary>
        /// <param name="other">The second key used in checking for equality with the this instance.</param>
        protected bool KeyEquals([NotNull]DataKey<TValue> other)
        {
            // Keys with an id compare by string value; otherwise by the identity object, which
            // only matches the same key instance.
            return Id != null ? string.Equals(Id, other.Id) : Equals(id, other.id);
        }

        /// <summary>
        /// Decides the equality of the two keys. This default implementation delegates to <see cref="KeyEquals"/> if the other object
        /// is of the same type.
        /// </summary>
        /// <param name="obj">The other object used in checking for equality with the this instance.</param>
        public override bool Equals([CanBeNull]object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Exact runtime type must match, so keys of different subclasses are unequal even with
            // the same id.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return KeyEquals((DataKey<TValue>)obj);
        }

        /// <summary>
        /// The hashCode to use. We recommend that you use this class' hashCode computation in all custom data key implementations.
        /// </summary>
        public override int GetHashCode()
        {
            return hashCodeCore;
        }
    }
}
