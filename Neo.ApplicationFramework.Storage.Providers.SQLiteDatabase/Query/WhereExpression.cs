/*
 * Describes the conditions and sort order the storage queries take: a leaf compares one column
 * with a value, And and Or join two expressions into a tree, and a sort column names a column and
 * its direction.
 */
using System.ComponentModel;

namespace Neo.ApplicationFramework.Storage.Query
{
    public enum WhereOperator
    {
        Equal,
        NotEqual,
        LessThan,
        LessThanOrEqual,
        GreaterThan,
        GreaterThanOrEqual,
        Like,
        /// <summary>
        /// And and Or are the junction operators; the serializer brackets both sides and never
        /// reads a column or value from such a node.
        /// </summary>
        And,
        Or
    }

    /// <summary>
    /// A condition on a table's rows: a column compared with a value, or two conditions joined
    /// with And or Or. Equal and NotEqual with a null value test for NULL.
    /// </summary>
    public sealed class WhereExpression
    {
        public WhereExpression(string columnName, WhereOperator whereOperator, object value)
        {
            ColumnName = columnName;
            Operator = whereOperator;
            Value = value;
        }

        /// <summary>
        /// Junctions come only from And and Or, leaving ColumnName and Value null; a leaf in turn
        /// leaves Left and Right null.
        /// </summary>
        private WhereExpression(WhereExpression left, WhereOperator whereOperator, WhereExpression right)
        {
            Left = left;
            Operator = whereOperator;
            Right = right;
        }

        public string ColumnName { get; private set; }

        public WhereOperator Operator { get; private set; }

        public object Value { get; private set; }

        public WhereExpression Left { get; private set; }

        public WhereExpression Right { get; private set; }

        public static WhereExpression And(WhereExpression left, WhereExpression right)
        {
            return new WhereExpression(left, WhereOperator.And, right);
        }

        public static WhereExpression Or(WhereExpression left, WhereExpression right)
        {
            return new WhereExpression(left, WhereOperator.Or, right);
        }
    }

    public sealed class SortColumn
    {
        /// <summary>
        /// Sorting is ascending unless a direction is given.
        /// </summary>
        public SortColumn(string columnName, ListSortDirection direction = ListSortDirection.Ascending)
        {
            ColumnName = columnName;
            Direction = direction;
        }

        public string ColumnName { get; private set; }

        public ListSortDirection Direction { get; private set; }
    }
}
