/*
 * Lists the feature areas identified as Pro features, including a General entry.
 */
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Ribbon;
using ElroRia;
using ElroRia.Common;
using ElroRia.UI;

namespace ElroRia.UI
{
  internal enum ProFeature
  {
    ManageAccess,
    ValidationDesigner,
    General
  }
}
