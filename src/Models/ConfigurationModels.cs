using System.Collections.Generic;
using System.Data;

namespace ElroRia.Models
{
    /// <summary>Per-column settings of a configured table (TableConfiguration.Columns).</summary>
    public class ColumnConfiguration
    {
        public bool IsVisible { get; set; } = true;
        public bool IsEditable { get; set; } = true;
        public bool IsRequired { get; set; }
        public int? DisplayOrder { get; set; }
        public string HelpText { get; set; }
    }

    /// <summary>A saved validation rule of a table, applied by ValidationEngine.</summary>
    public class ValidationRule
    {
        public string ColumnName { get; set; }
        public ValidationRuleType RuleType { get; set; }
        public string RuleValue { get; set; }
        public string ErrorMessage { get; set; }
        public bool IsEnabled { get; set; } = true;
        public int Order { get; set; }
    }

    /// <summary>One cell that broke a rule; RowIndex is 1-based within the table body.</summary>
    public class ValidationError
    {
        public int RowIndex { get; set; }
        public string ColumnName { get; set; }
        public string Value { get; set; }
        public string ErrorMessage { get; set; }
        public ValidationRuleType RuleType { get; set; }
    }

    /// <summary>An additional display column of a lookup's target table.</summary>
    public class ForeignTableColumn
    {
    }

    /// <summary>A message the licence server broadcasts; dismissed by Id.</summary>
    public class BroadcastMessage
    {
        public string Id { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Outcome of IDataService.ApplyChangesAsync: the applied rows and the failed ones
    /// (Operation, Id, KeyDisplay, Code, and Message for errors), with the engine's messages.
    /// </summary>
    public class SubmitResult
    {
        public DataTable Applied { get; set; }
        public DataTable Errors { get; set; }
        public List<string> Messages { get; set; } = new List<string>();
        public bool IsPartiallyCommitted { get; set; }
        public string FailedPhase { get; set; }
    }
}
