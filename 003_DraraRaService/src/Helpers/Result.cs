/*
 * Success-or-failure value that holds either a T or an Exception. Map and Bind chain steps so that
 * the first failure skips every later step and reaches Match or IfFail unchanged. The async
 * variants await the mapping function only on success. The Task extension lets Bind chains
 * continue across awaits without unwrapping the result in between.
 */
using System;
using System.Threading.Tasks;

namespace DraraRa.Service.Helpers
{
    /// <summary>
    /// Error handling as C# language extension
    /// </summary>
    public struct Result<T>
    {
        /// <summary>
        /// As a struct, default(Result&lt;T&gt;) has IsSuccess false and a null Exception, so Match
        /// on it calls Fail(null).
        /// </summary>
        private readonly bool IsSuccess;
        private readonly T Value;
        private readonly Exception Exception;

        public Result(T value)
        {
            IsSuccess = true;
            Value = value;
            Exception = null;
        }

        public Result(Exception exception)
        {
            IsSuccess = false;
            Value = default(T);
            Exception = exception;
        }

        /// <summary>
        /// Runs Fail only for a failure and returns this result unchanged, so it can sit mid-chain,
        /// for example to log an error.
        /// </summary>
        public Result<T> IfFail(Action<Exception> Fail)
        {
            if (!IsSuccess)
                Fail(Exception);

            return this;
        }

        public U Match<U>(Func<T, U> Success, Func<Exception, U> Fail) =>
                                        IsSuccess
                                        ? Success(Value)
                                        : Fail(Exception);

        /// <summary>
        /// On failure map is never called; the same exception is carried over into a
        /// Result&lt;U&gt;.
        /// </summary>
        public Result<U> Map<U>(Func<T, U> map) =>
                                        IsSuccess
                                        ? new Result<U>(map(Value))
                                        : new Result<U>(Exception);

        public async Task<Result<U>> MapAsync<U>(Func<T, Task<U>> map) =>
                                        IsSuccess
                                        ? new Result<U>(await map(Value).ConfigureAwait(false))
                                        : new Result<U>(Exception);


        /// <summary>
        /// Unlike Map, bind returns a Result itself, so a step that can fail ends the chain with
        /// its own exception.
        /// </summary>
        public Result<U> Bind<U>(Func<T, Result<U>> bind) =>
                                        IsSuccess
                                        ? bind(Value)
                                        : new Result<U>(Exception);

        public async Task<Result<U>> BindAsync<U>(Func<T, Task<Result<U>>> bind) =>
                                        IsSuccess
                                        ? await bind(Value).ConfigureAwait(false)
                                        : new Result<U>(Exception);



        /// <summary>
        /// These conversions let a method declared to return Result&lt;T&gt; simply return a T or
        /// an Exception.
        /// </summary>
        public static implicit operator Result<T>(T value) => new Result<T>(value);
        public static implicit operator Result<T>(Exception error) => new Result<T>(error);

        public override string ToString() => IsSuccess ? Value?.ToString() ?? "(null)"
                                                       : Exception?.ToString() ?? "(exception)";
    }

    public static class Result
    {
        public static Result<T> ToResult<T>(this T value) => new Result<T>(value);
        public static Result<T> ToResult<T>(this Exception error) => new Result<T>(error);

        /// <summary>
        /// Awaits the pending result and then binds, so calls like
        /// firstAsync().BindAsync(second).BindAsync(third) read in order.
        /// </summary>
        public static async Task<Result<U>> BindAsync<T, U>(this Task<Result<T>> result, Func<T, Task<Result<U>>> bind) =>
            await (await result.ConfigureAwait(false)).BindAsync(bind).ConfigureAwait(false);
    }


}
