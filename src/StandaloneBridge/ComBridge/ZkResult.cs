/*
 * Wraps an outcome: Success sets ok and data; Failure clears ok and sets error, with a code that
 * defaults to 0.
 */
namespace StandaloneBridge.ComBridge;

public sealed class ZkResult<T>
{
    public bool ok { get; private init; }
    public T? data { get; private init; }
    public string? error { get; private init; }
    public int? errorCode { get; private init; }

    public static ZkResult<T> Success(T data) => new() { ok = true, data = data };
    public static ZkResult<T> Failure(string error, int errorCode = 0) =>
        new() { ok = false, error = error, errorCode = errorCode };
}
