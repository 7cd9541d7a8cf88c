namespace FTPRushCore.ViewModels
{
    public enum SortOrder { Asc, Desc }

    public enum SortBy { Name, Date, Size, Type }

    /// <summary>How a file list is sorted (folders always come first).</summary>
    public struct SortType
    {
        public SortOrder sortOder;
        public SortBy sortBy;

        public SortType(SortOrder order, SortBy by)
        {
            sortOder = order;
            sortBy = by;
        }

        public static bool operator ==(SortType a, SortType b) => a.sortOder == b.sortOder && a.sortBy == b.sortBy;
        public static bool operator !=(SortType a, SortType b) => !(a == b);
        public override bool Equals(object obj) => obj is SortType t && t == this;
        public override int GetHashCode() => HashCode.Combine(sortOder, sortBy);
    }
}
