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
        private List<TripSqlParameter> m_list = new List<TripSqlParameter>();

        public override int Count
        {
            get { return m_list.Count; }
        }

        public override bool IsFixedSize
        {
            get { return false; }
        }

        public override bool IsReadOnly
        {
            get { return false; }
        }

        public override bool IsSynchronized
        {
            get { return false; }
        }

        public override object SyncRoot
        {
            get { return ((ICollection)m_list).SyncRoot; }
        }

        public override int Add(object value)
        {
            m_list.Add((TripSqlParameter)value);
            return m_list.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (object value in values)
                Add(value);
        }

        public override void Clear()
        {
            m_list.Clear();
        }

        public override bool Contains(object value)
        {
            return IndexOf(value) >= 0;
        }

        public override bool Contains(string value)
        {
            return IndexOf(value) >= 0;
        }

        public override void CopyTo(Array array, int index)
        {
            ((ICollection)m_list).CopyTo(array, index);
        }

        public override IEnumerator GetEnumerator()
        {
            return m_list.GetEnumerator();
        }

        protected override DbParameter GetParameter(int index)
        {
            return m_list[index];
        }

        protected override DbParameter GetParameter(string parameterName)
        {
            return m_list[CheckedIndexOf(parameterName)];
        }

        public override int IndexOf(object value)
        {
            return m_list.IndexOf(value as TripSqlParameter);
        }

        ///<summary>
        /// Gets the index of the parameter of that name (case ignored), or -1.
        ///</summary>
        public override int IndexOf(string parameterName)
        {
            return m_list.FindIndex(delegate(TripSqlParameter p) { return string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase); });
        }

        public override void Insert(int index, object value)
        {
            m_list.Insert(index, (TripSqlParameter)value);
        }

        public override void Remove(object value)
        {
            m_list.Remove((TripSqlParameter)value);
        }

        public override void RemoveAt(int index)
        {
            m_list.RemoveAt(index);
        }

        public override void RemoveAt(string parameterName)
        {
            m_list.RemoveAt(CheckedIndexOf(parameterName));
        }

        protected override void SetParameter(int index, DbParameter value)
        {
            m_list[index] = (TripSqlParameter)value;
        }

        protected override void SetParameter(string parameterName, DbParameter value)
        {
            m_list[CheckedIndexOf(parameterName)] = (TripSqlParameter)value;
        }

        private int CheckedIndexOf(string parameterName)
        {
            int index = IndexOf(parameterName);
            if (index < 0)
                throw new IndexOutOfRangeException("No parameter named " + parameterName);
            return index;
        }
    }
}
