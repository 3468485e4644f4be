/*
 * Event data that carries the previous and the new value, both set once by the constructor, for
 * handlers to compare.
 */
using System;

namespace Bribelia.Common
{
    public class ValueChangedEventArgs<T>
      : EventArgs
    {
        public T OldValue
        {
            get;
            private set;
        }

        public T NewValue
        {
            get;
            private set;
        }

        public ValueChangedEventArgs(T oldValue, T newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }
    }
}
