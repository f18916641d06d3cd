/*
 * Lists the operator names that the Filters panel offers for each column type class, plus helpers
 * that say whether an operator takes no value, a range or a list. ForColumn classifies types the
 * same way BuildWhere does, so each offered name has a matching branch there. BuildWhere also
 * accepts On (DATE) and On (TIME), which these lists do not offer.
 */
using System;
using System.Collections.Generic;
using ElroRia.Models;

namespace ElroRia.Services
{
    /// <summary>
    /// Пользовательские названия операторов и их тип значения для панели Filters.
    /// </summary>
    public static class FilterOperatorCatalog
    {
        public const string Between = "Between";
        public const string In = "In";
        public const string IsNull = "Is Null";
        public const string IsNotNull = "Is Not Null";

        public static readonly string[] DateOperators = new[]
        {
            "Between", "On", "Before", "After", "Is Null", "Is Not Null"
        };

        public static readonly string[] NumericOperators = new[]
        {
            "=", "!=", ">", ">=", "<", "<=", "Between", "In", "Is Null", "Is Not Null"
        };

        public static readonly string[] TextOperators = new[]
        {
            "Contains", "Starts With", "Ends With", "=", "!=", "In", "Is Null", "Is Not Null"
        };

        /// <summary>
        /// A null column gives an empty type, and the classifier decides which list that gets.
        /// </summary>
        public static IReadOnlyList<string> ForColumn(EntityColumn column)
        {
            var type = column?.DataType ?? string.Empty;
            if (SqlTypeClassifier.IsDateLike(type))
                return DateOperators;
            if (SqlTypeClassifier.IsNumeric(type) || SqlTypeClassifier.IsBoolean(type))
                return NumericOperators;
            return TextOperators;
        }

        /// <summary>
        /// Matching ignores case, as BuildWhere does for these names.
        /// </summary>
        public static bool IsValuelessOperator(string op)
        {
            return string.Equals(op, IsNull, StringComparison.OrdinalIgnoreCase)
                || string.Equals(op, IsNotNull, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsRangeOperator(string op)
        {
            return string.Equals(op, Between, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsListOperator(string op)
        {
            return string.Equals(op, In, StringComparison.OrdinalIgnoreCase);
        }
    }
}
