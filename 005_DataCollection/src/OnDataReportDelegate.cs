namespace DataCollection
{
    /// <summary>
    /// Parameterless callback raised without data; handlers fetch what they need.
    /// </summary>
    public delegate void OnDataReportDelegate();
}
