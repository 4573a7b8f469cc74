/*
 * Copies an ErrorInfo into four response headers: description, code, error code and the numeric
 * HTTP status. For example, NotFound becomes "404".
 */
using jalneLio.Service.Contracts.Api.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace jalneLio.Common.AspNetCore.NetFw.Extensions
{
    public static class HttpResponseMessageExtensions
    {
        private const string ErrorDescriptionHeader = "ErrorDescription";
        private const string CodeHeader = "Code";
        private const string ErrorCodeHeader = "ErrorCode";
        private const string ErrorStatusCodeHeader = "ErrorStatusCode";
        public static void AddErrorInfoToHeaders(this IHeaderDictionary headers, ErrorInfo errorInfo)
        {
            // Each Add throws if a header with that name already exists, so calling this twice on
            // the same response fails.
            headers.Add(ErrorDescriptionHeader, errorInfo.Description);
            headers.Add(CodeHeader, errorInfo.Code);
            headers.Add(ErrorCodeHeader, errorInfo.ErrorCode);
            headers.Add(ErrorStatusCodeHeader, ((int)errorInfo.HttpStatusCode).ToString());
        }
    }
}
