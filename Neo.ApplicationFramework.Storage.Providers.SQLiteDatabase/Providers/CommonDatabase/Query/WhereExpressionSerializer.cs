/*
 * Turns a where expression tree into WHERE text with placeholders, then binds its values in a
 * second, separate walk. ToParameterizedWhereString and SetParameters each start a counter at 0,
 * visit left before right and skip null tests, so the nth value leaf gets the same name in the
 * text and in the parameters. Call both with the same expression. CreateHelper reads the first
 * column of a query's rows into a list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using Neo.ApplicationFramework.Storage.Query;

namespace Neo.ApplicationFramework.Storage.Providers.CommonDatabase.Query
{
    /// <summary>
    /// Renders a where expression as SQL whose values are parameters named @w0, @w1, ... in the
    /// expression's order, the same on every call.
    /// </summary>
    public static class WhereExpressionSerializer
    {
        /// <summary>
        /// Every WhereOperator has an entry, so the lookups below do not miss; And and Or are
        /// written only between two bracketed sides.
        /// </summary>
        private static readonly Dictionary<WhereOperator, string> s_Operators = new Dictionary<WhereOperator, string>
        {
            { WhereOperator.Equal, "=" },
            { WhereOperator.NotEqual, "<>" },
            { WhereOperator.LessThan, "<" },
            { WhereOperator.LessThanOrEqual, "<=" },
            { WhereOperator.GreaterThan, ">" },
            { WhereOperator.GreaterThanOrEqual, ">=" },
            { WhereOperator.Like, "LIKE" },
            { WhereOperator.And, "AND" },
            { WhereOperator.Or, "OR" }
        };

        /// <summary>
        /// Gives " WHERE condition", with a leading space, for example
        /// " WHERE ([A] = @w0 AND [B] IS NULL)".
        /// </summary>
        public static string ToParameterizedWhereString(WhereExpression whereExpression)
        {
            var builder = new StringBuilder(" WHERE ");
            var index = 0;
            // The counter is passed by ref so that nested calls share it and number placeholders
            // across the whole tree.
            Append(builder, whereExpression, ref index);
            return builder.ToString();
        }

        /// <summary>
        /// Adds each value of the expression as the parameter its text names.
        /// </summary>
        public static void SetParameters(WhereExpression whereExpression, Func<string, object, DbParameter> addParameter)
        {
            var index = 0;
            SetParameters(whereExpression, addParameter, ref index);
        }

        private static void Append(StringBuilder builder, WhereExpression whereExpression, ref int index)
        {
            // Each junction is bracketed so nesting keeps its grouping: Or(And(A = 1, B = 2), C =
            // 3) gives (([A] = @w0 AND [B] = @w1) OR [C] = @w2).
            if (IsJunction(whereExpression))
            {
                builder.Append("(");
                Append(builder, whereExpression.Left, ref index);
                builder.Append(" ").Append(s_Operators[whereExpression.Operator]).Append(" ");
                Append(builder, whereExpression.Right, ref index);
                builder.Append(")");
                return;
            }

            // The name is written inside brackets, so a ']' would close the identifier early.
            if (string.IsNullOrEmpty(whereExpression.ColumnName) || whereExpression.ColumnName.Contains("]"))
            {
                throw new ArgumentException("Empty column name or ']' in a where expression.", "whereExpression");
            }

            builder.Append("[").Append(whereExpression.ColumnName).Append("] ");
            // A null test writes no placeholder and leaves the counter unchanged, e.g. And(A =
            // null, B = 2) gives ([A] IS NULL AND [B] = @w0).
            if (IsNullTest(whereExpression))
            {
                builder.Append(whereExpression.Operator == WhereOperator.Equal ? "IS NULL" : "IS NOT NULL");
                return;
            }

            builder.Append(s_Operators[whereExpression.Operator]).Append(" ").Append(ParameterName(index++));
        }

        private static void SetParameters(WhereExpression whereExpression, Func<string, object, DbParameter> addParameter, ref int index)
        {
            // Must visit nodes in the same order and skip the same leaves as Append, or values
            // bind to the wrong placeholders.
            if (IsJunction(whereExpression))
            {
                SetParameters(whereExpression.Left, addParameter, ref index);
                SetParameters(whereExpression.Right, addParameter, ref index);
            }
            else if (!IsNullTest(whereExpression))
            {
                addParameter(ParameterName(index++), ToStoredValue(whereExpression.Value));
            }
        }

        private static bool IsJunction(WhereExpression whereExpression)
        {
            return whereExpression.Operator == WhereOperator.And || whereExpression.Operator == WhereOperator.Or;
        }

        private static bool IsNullTest(WhereExpression whereExpression)
        {
            // Only Equal and NotEqual turn a null into a NULL test; with another operator the null
            // is still bound as a parameter.
            return (whereExpression.Value == null || whereExpression.Value is DBNull)
                && (whereExpression.Operator == WhereOperator.Equal || whereExpression.Operator == WhereOperator.NotEqual);
        }

        private static string ParameterName(int index)
        {
            return "@w" + index.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts a value the way stored values are: enums by name, floats as doubles.
        /// </summary>
        private static object ToStoredValue(object value)
        {
            if (value is Enum)
            {
                return value.ToString();
            }

            if (value is float)
            {
                // Going through the round-trip string keeps the float's shortest decimal: 0.1f
                // becomes 0.1, not the 0.100000001490116 a direct cast would give.
                return double.Parse(((float)value).ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            }

            return value;
        }
    }

    public static class CreateHelper
    {
        /// <summary>
        /// Reads the first column of every row, converted to T; a NULL gives default(T).
        /// </summary>
        public static IEnumerable<T> Create<T>(IDataReader reader)
        {
            // All rows are read before returning, so the reader is used up when the caller gets
            // the list.
            var values = new List<T>();
            while (reader.Read())
            {
                // A NULL gives 0 for int and null for string; a long 5 read as int gives 5.
                values.Add(reader.IsDBNull(0) ? default(T) : (T)Convert.ChangeType(reader[0], typeof(T), CultureInfo.InvariantCulture));
            }

            return values;
        }
    }
}
