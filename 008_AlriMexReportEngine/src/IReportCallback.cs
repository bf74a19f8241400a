/// <summary>
/// Internal contract whose one parameterless method, OnReportRefresh, lets implementers respond to
/// a report refresh.
/// </summary>
internal interface IReportCallback
{
    void OnReportRefresh();
}
