using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ElroRia.Services.Databricks
{
    /// <summary>
    /// Classification of one column defined by a <see cref="DatabricksShowCreateTableParser"/>
    /// result. Objects are created only by the app-owned DDL parser.
    /// </summary>
    public sealed class DatabricksShowCreateColumnClassification
    {
        internal DatabricksShowCreateColumnClassification(
            string name,
            DatabricksGeneratedColumnKind kind,
            string generationExpression,
            string defaultExpression)
        {
            Name = name;
            Kind = kind;
            GenerationExpression = generationExpression;
            DefaultExpression = defaultExpression;
        }

        public string Name { get; private set; }

        public DatabricksGeneratedColumnKind Kind { get; private set; }

        /// <summary>Generated expression text for a <see cref="DatabricksGeneratedColumnKind.GeneratedExpression"/> kind; otherwise null.</summary>
        public string GenerationExpression { get; private set; }

        /// <summary>
        /// `DEFAULT expression` text when such a clause was present, otherwise null.
        /// For identity or generated columns, this is the verified expression from that
        /// authoritative clause, isolated independently of any other column constraint.
        /// DESCRIBE TABLE can also return `default=null` and `CURRENT_DEFAULT=null`
        /// as a literal `null`; SHOW CREATE TABLE has no default clause for those columns.
        /// </summary>
        public string DefaultExpression { get; private set; }

        public bool HasDefault
        {
            get { return DefaultExpression != null; }
        }

        public bool IsGeneratedExpression
        {
            get { return Kind == DatabricksGeneratedColumnKind.GeneratedExpression; }
        }

        /// <summary>Alias for <see cref="IsGeneratedExpression"/> (driver-contract vocabulary).</summary>
        public bool IsGenerated
        {
            get { return IsGeneratedExpression; }
        }

        public bool IsIdentity
        {
            get
            {
                return Kind == DatabricksGeneratedColumnKind.IdentityAlways
                    || Kind == DatabricksGeneratedColumnKind.IdentityByDefault;
            }
        }

        /// <summary>ALWAYS or BY DEFAULT for identity columns; otherwise null.</summary>
        public string IdentityGeneration
        {
            get
            {
                if (Kind == DatabricksGeneratedColumnKind.IdentityAlways)
                {
                    return "ALWAYS";
                }
                if (Kind == DatabricksGeneratedColumnKind.IdentityByDefault)
                {
                    return "BY DEFAULT";
                }
                return null;
            }
        }
    }

    /// <summary>
    /// Data-only result of attempting to classify a table's SHOW CREATE TABLE DDL.
    /// Carries no SDK type; built solely by
    /// <see cref="DatabricksShowCreateTableParser"/> so no mapping/value/write
    /// layer can forge "Success" over an unclassified table (design §8.2 T6).
    /// </summary>
    public sealed class DatabricksShowCreateTableParseResult
    {
        internal DatabricksShowCreateTableParseResult(
            DatabricksShowCreateTableParseStatus status,
            string message,
            IDictionary<string, DatabricksShowCreateColumnClassification> columns)
        {
            Status = status;
            Message = message;
            // The input is copied into a case-insensitive dictionary; for keys that differ only in
            // case, the last one wins.
            var copy = new Dictionary<string, DatabricksShowCreateColumnClassification>(
                StringComparer.OrdinalIgnoreCase);
            if (columns != null)
            {
                foreach (var pair in columns)
                {
                    copy[pair.Key] = pair.Value;
                }
            }
            Columns = new ReadOnlyDictionary<string, DatabricksShowCreateColumnClassification>(copy);
        }

        public DatabricksShowCreateTableParseStatus Status { get; private set; }

        /// <summary>Safe presenter text; null when <see cref="IsSuccess"/> is true.</summary>
        public string Message { get; private set; }

        /// <summary>Column classifications by parser name; empty when not successful.</summary>
        public IReadOnlyDictionary<string, DatabricksShowCreateColumnClassification> Columns { get; private set; }

        /// <summary>True only for a fully-classified table built by the app-owned parser.</summary>
        public bool IsSuccess
        {
            get { return Status == DatabricksShowCreateTableParseStatus.Success; }
        }

        /// <summary>
        /// Name lookup. The DDL is unquoted/lower-case, and the host sends
        /// lower-case target names, so the comparison is ordinal case-insensitive.
        /// </summary>
        public bool TryGetColumn(
            string columnName,
            out DatabricksShowCreateColumnClassification classification)
        {
            classification = null;
            // Blank names return false without a lookup, and the out value is then null.
            return !string.IsNullOrWhiteSpace(columnName) && Columns.TryGetValue(columnName, out classification);
        }
    }
}
