namespace BelneLia.SimulationService.DiagnosticTools.Utils
{
    /// <summary>
    /// Outcome of an operation: success, or failure with its error text.
    /// </summary>
    public class Result
    {
        public bool Success { get; set; }
        public string Error { get; set; }

        public static Result Ok() => new Result { Success = true };

        public static Result<T> Ok<T>(T value) => new Result<T> { Success = true, Value = value };

        public static Result Fail(string error) => new Result { Success = false, Error = error };

        /// <summary>
        /// A failure that still carries a value, such as the run that failed.
        /// </summary>
        public static Result<T> Fail<T>(string error, T value = default) => new Result<T> { Success = false, Error = error, Value = value };
    }

    public class Result<T> : Result
    {
        public T Value { get; set; }
    }
}
