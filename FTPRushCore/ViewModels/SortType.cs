/*
 * SortType pairs a sort order with a sort key, and FileViewModel.Fill reads both. Two values are
 * equal only when both fields match.
 */
namespace FTPRushCore.ViewModels
{
    public enum SortOrder { Asc, Desc }

    public enum SortBy { Name, Date, Size, Type }

    /// <summary>How a file list is sorted (folders always come first).</summary>
    public struct SortType
    {
        public SortOrder sortOrder;
        public SortBy sortBy;

        public SortType(SortOrder order, SortBy by)
        {
            sortOrder = order;
            sortBy = by;
        }

        public static bool operator ==(SortType a, SortType b) => a.sortOrder == b.sortOrder && a.sortBy == b.sortBy;
        public static bool operator !=(SortType a, SortType b) => !(a == b);
        /// <summary>
        /// Equals and GetHashCode use the same two fields as ==.
        /// </summary>
        public override bool Equals(object obj) => obj is SortType t && t == this;
        public override int GetHashCode() => HashCode.Combine(sortOrder, sortBy);
    }
}
