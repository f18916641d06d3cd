/*
 * Defines the output sink for status text, titled info and error messages, SQL display and message
 * lists.
 */
using System.Collections.Generic;

namespace ElroRia.Services
{
  public interface ILog
  {
    void Status(string message);
    void Info(string title, string content);
    void Error(string title, string content);
    void ShowSql(string content);
    void ShowMessages(
            IEnumerable<string> messages,
            string title = "Details");
  }
}
