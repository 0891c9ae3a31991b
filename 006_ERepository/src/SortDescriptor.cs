/*
 * Holds one sort key, a property name and a direction, both fixed by the constructor. A null,
 * empty or white-space name throws ArgumentNullException, so every instance has a usable name.
 */
using System;
using System.Diagnostics;

namespace ERepository
{
    /// <summary>
    /// Describe single property for sorting.
    /// </summary>
    [DebuggerDisplay("{PropertyName} {Direction}")]
    public class SortDescriptor : ISortDescriptor
    {
        public SortDescriptor(string propertyName, SortDirection sortDirection)
        {
            if (string.IsNullOrWhiteSpace(propertyName))
                throw new ArgumentNullException(nameof(propertyName));
            PropertyName = propertyName;
            Direction = sortDirection;
        }

        #region ISortDescriptor Members

        public string PropertyName { get; private set; }

        public SortDirection Direction { get; private set; }

        #endregion ISortDescriptor Members
    }
}
