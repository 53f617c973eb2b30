/*
 * Carries an HTTP status code alongside an error message, 500 unless the caller passes another.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Http;

namespace BelneLia.MultiCase.BusinessLogic
{
    [ExcludeFromCodeCoverage]
    public class BusinessLogicException : Exception
    {
        public int StatusCode { get; set; }

        public BusinessLogicException(string message, int statusCode = StatusCodes.Status500InternalServerError) : base(message)
        {
            StatusCode = statusCode;
        }

        /// <summary>
        /// Only ex.Message is copied and ex is not attached as InnerException. A null ex throws
        /// NullReferenceException before StatusCode is set.
        /// </summary>
        public BusinessLogicException(Exception ex, int statusCode = StatusCodes.Status500InternalServerError) : base(ex.Message)
        {
            StatusCode = statusCode;
        }
    }
}
