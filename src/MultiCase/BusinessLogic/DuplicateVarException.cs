/*
 * Derives a business exception that takes only a message and starts with status code 500, the same
 * as the base constructor's default.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Http;

namespace BelneLia.MultiCase.BusinessLogic
{
    [ExcludeFromCodeCoverage]
    public class DuplicateVarException : BusinessLogicException
    {
        public DuplicateVarException(string message) : base(message, StatusCodes.Status500InternalServerError)
        {
        }
    }
}
