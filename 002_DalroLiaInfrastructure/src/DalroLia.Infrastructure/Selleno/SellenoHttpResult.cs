namespace DalroLia.Infrastructure.Selleno;

/// <summary>
/// Outcome of one probe of the Today endpoint. A failed probe carries no body, and the
/// request URL is only echoed when it is free of secrets.
/// </summary>
public sealed record SellenoHttpResult(
    bool Ok,
    string? Body,
    SellenoHttpFailure Failure,
    int? StatusCode,
    string? Detail,
    string? ErrorCode = null,
    string? RequestUrl = null)
{
    /// <summary>
    /// Success always reports status 200 and no error code, whatever 2xx status the server actually
    /// sent.
    /// </summary>
    public static SellenoHttpResult Success(string body, string? requestUrl = null)
        => new(true, body, SellenoHttpFailure.None, 200, null, null, requestUrl);

    /// <summary>
    /// Fail always drops the body, so no response text reaches a caller on any failure path.
    /// </summary>
    public static SellenoHttpResult Fail(SellenoHttpFailure failure, int? status, string? detail,
        string? errorCode = null, string? requestUrl = null)
        => new(false, null, failure, status, detail, errorCode, requestUrl);
}
