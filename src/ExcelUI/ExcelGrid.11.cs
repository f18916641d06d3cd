namespace ElroRia.ExcelUI
{
    public partial class ExcelGrid
    {
    }
}
