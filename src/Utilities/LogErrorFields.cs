namespace StreamMixDisplay.Utilities;

/// <summary>
/// 예외를 로그 필드 조각으로 바꾼다: err_domain = 예외 타입 이름, err_code = Exception.HResult.
/// 예외가 없으면 none/0.
/// </summary>
public static class LogErrorFields
{
    /// <summary>ex의 [err_domain, err_code] 로그 조각 반환. null = none/0.</summary>
    public static string Fields(Exception? ex)
    {
        if (ex == null) return "err_domain=none err_code=0";
        // Uses the short type name without namespace; HResult is written as a signed decimal.
        return $"err_domain={ex.GetType().Name} err_code={ex.HResult}";
    }
}
