/*
 * Lists the kinds of check a validation rule can perform, including a Custom kind.
 */
namespace ElroRia.Models
{
  public enum ValidationRuleType
  {
    Required,
    Unique,
    StartsWith,
    EndsWith,
    Contains,
    RegexMatch,
    MinLength,
    MaxLength,
    MinValue,
    MaxValue,
    InList,
    NotInList,
    Custom
  }
}
