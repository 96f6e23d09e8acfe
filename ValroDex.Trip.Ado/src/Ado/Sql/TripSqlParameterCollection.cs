using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;

namespace ValroDex.Trip.Ado.Sql
{
    ///<summary>
    /// The parameters of a TripSqlCommand, in the order their markers are replaced.
    ///</summary>
    public sealed class TripSqlParameterCollection : DbParameterCollection
    {
        /// <summary>
        /// Holds only TripSqlParameter instances: Add, Insert and the setters cast, so any other
        /// type throws InvalidCastException.
        /// </summary>
        private List<TripSqlParameter> m_list = new List<TripSqlParameter>();

        ///<summary>
        /// Gets the number of parameters.
        ///</summary>
        public override int Count
        {
            get { return m_list.Count; }
        }

        ///<summary>
        /// Gets whether the collection has a fixed size; it has not.
        ///</summary>
        public override bool IsFixedSize
        {
            get { return false; }
        }

        ///<summary>
        /// Gets whether the collection is read-only; it is not.
        ///</summary>
        public override bool IsReadOnly
        {
            get { return false; }
        }

        ///<summary>
        /// Gets whether access to the collection is synchronized; it is not.
        ///</summary>
        public override bool IsSynchronized
        {
            get { return false; }
        }

        ///<summary>
        /// Gets the object to synchronize access with.
        ///</summary>
        public override object SyncRoot
        {
            // The list's own SyncRoot is returned; the collection itself does no locking.
            get { return ((ICollection)m_list).SyncRoot; }
        }

        ///<summary>
        /// Adds a TripSqlParameter; returns its index.
        ///</summary>
        public override int Add(object value)
        {
            m_list.Add((TripSqlParameter)value);
            // Add always appends, so the new index is the last one: after three adds it returns 2.
            return m_list.Count - 1;
        }

        ///<summary>
        /// Adds TripSqlParameters.
        ///</summary>
        public override void AddRange(Array values)
        {
            // Each element goes through Add, so an element of another type throws partway and the
            // elements before it stay added.
            foreach (object value in values)
                Add(value);
        }

        ///<summary>
        /// Removes every parameter.
        ///</summary>
        public override void Clear()
        {
            m_list.Clear();
        }

        ///<summary>
        /// Gets whether the parameter is in the collection.
        ///</summary>
        public override bool Contains(object value)
        {
            return IndexOf(value) >= 0;
        }

        ///<summary>
        /// Gets whether a parameter of that name is in the collection.
        ///</summary>
        public override bool Contains(string value)
        {
            return IndexOf(value) >= 0;
        }

        ///<summary>
        /// Copies the parameters to an array.
        ///</summary>
        public override void CopyTo(Array array, int index)
        {
            ((ICollection)m_list).CopyTo(array, index);
        }

        ///<summary>
        /// Enumerates the parameters in order.
        ///</summary>
        public override IEnumerator GetEnumerator()
        {
            return m_list.GetEnumerator();
        }

        ///<summary>
        /// Gets the parameter at an index.
        ///</summary>
        protected override DbParameter GetParameter(int index)
        {
            return m_list[index];
        }

        ///<summary>
        /// Gets the parameter of that name.
        ///</summary>
        protected override DbParameter GetParameter(string parameterName)
        {
            return m_list[CheckedIndexOf(parameterName)];
        }

        ///<summary>
        /// Gets the index of the parameter, or -1.
        ///</summary>
        public override int IndexOf(object value)
        {
            // A value of another type becomes null here, so it is found only if a null entry was
            // added.
            return m_list.IndexOf(value as TripSqlParameter);
        }

        ///<summary>
        /// Gets the index of the parameter of that name (case ignored), or -1.
        ///</summary>
        public override int IndexOf(string parameterName)
        {
            // Names match ordinally with case ignored, so "@Id" and "@ID" are the same parameter;
            // when names repeat, the first one wins.
            return m_list.FindIndex(delegate(TripSqlParameter p) { return string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase); });
        }

        ///<summary>
        /// Inserts a TripSqlParameter at an index.
        ///</summary>
        public override void Insert(int index, object value)
        {
            m_list.Insert(index, (TripSqlParameter)value);
        }

        ///<summary>
        /// Removes the parameter.
        ///</summary>
        public override void Remove(object value)
        {
            m_list.Remove((TripSqlParameter)value);
        }

        ///<summary>
        /// Removes the parameter at an index.
        ///</summary>
        public override void RemoveAt(int index)
        {
            m_list.RemoveAt(index);
        }

        ///<summary>
        /// Removes the parameter of that name.
        ///</summary>
        public override void RemoveAt(string parameterName)
        {
            m_list.RemoveAt(CheckedIndexOf(parameterName));
        }

        ///<summary>
        /// Replaces the parameter at an index.
        ///</summary>
        protected override void SetParameter(int index, DbParameter value)
        {
            m_list[index] = (TripSqlParameter)value;
        }

        ///<summary>
        /// Replaces the parameter of that name.
        ///</summary>
        protected override void SetParameter(string parameterName, DbParameter value)
        {
            m_list[CheckedIndexOf(parameterName)] = (TripSqlParameter)value;
        }

        /// <summary>
        /// The by-name accessors throw for an unknown name here, so the list is never indexed with
        /// -1.
        /// </summary>
        private int CheckedIndexOf(string parameterName)
        {
            int index = IndexOf(parameterName);
            if (index < 0)
                throw new IndexOutOfRangeException("No parameter named " + parameterName);
            return index;
        }
    }
}
