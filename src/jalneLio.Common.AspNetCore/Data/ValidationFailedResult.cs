/*
 * Turns an MVC model state into a 400 response whose body names only the keys that have errors,
 * each mapped to the same generic message rather than the real error text.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace jalneLio.Common.AspNetCore.Data
{
    public class ValidationFailedResult : ObjectResult
    {
        public ValidationFailedResult(ModelStateDictionary modelState)
            : base(new ValidationResultModel(modelState))
        {
            StatusCode = 400;
        }
    }

    public class ValidationResultModel
    {
        [JsonProperty(PropertyName = "Message")]
        public string Message { get; }

        [JsonProperty(PropertyName = "ModelState")]
        public Dictionary<string, string[]> ModelState { get; }

        public ValidationResultModel(ModelStateDictionary modelState)
        {
            Message = "The request is invalid.";
            // Keys with zero errors are dropped. For example, keys a (2 errors) and b (no errors)
            // give {"a": ["An error has occurred."]}.
            ModelState = modelState.Where(x => x.Value.Errors.Count > 0)
                .ToDictionary(
                    x => x.Key,
                    x => new[] { "An error has occurred." }
                    );
        }
    }
}
