/*
 * Middleware that reads the request body and, for JSON bodies, re-serializes it into a known DTO
 * shape before the rest of the pipeline sees it. It first asks RewardTemplateDTOWrapper.Resolve
 * whether the body is a reward template and, if so, forwards the wrapper instead. Otherwise it
 * tries, in order, to convert the body to the create-discount, update-discount, birthday and
 * achievement-activation DTOs, and forwards the first conversion that yields an object. Each
 * replacement body is a new in-memory UTF-8 stream, with ContentLength updated to match.
 */
using Loyalty.Pos.Contracts.ApiModel.Bonuses;
using Loyalty.Pos.Contracts.ApiModel.Discounts;
using Loyalty.Pos.Contracts.ApiModel.GiftPoints;
using Loyalty.Pos.Contracts.ApiModel.Promotions;
using Loyalty.Pos.Contracts.ApiModel.RewardTemplates;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Threading.Tasks;

namespace jalneLio.Common.AspNetCore.NetFw.Middleware
{
    public class UnWrappingMiddleware
    {
        private readonly RequestDelegate next;

        public UnWrappingMiddleware(RequestDelegate next)
            => this.next = next;

        public async Task Invoke(HttpContext context)
        {

            // The original stream is kept so the catch filters can tell whether the body has been
            // swapped, and so it can be rewound if no branch forwards the request.
            var requestBody = context.Request.Body;
            string strValue = await new StreamReader(requestBody).ReadToEndAsync();

            // An empty body skips all conversion and goes straight to the next middleware.
            if(!string.IsNullOrEmpty(strValue))
            {
                // Exceptions are swallowed only while Request.Body is still the original stream,
                // that is, during parsing and conversion. Once the body has been swapped and next
                // runs, any exception from later middleware propagates.
                try
                {
                    // Resolve returns a found flag with the DTO, and only a found DTO is wrapped
                    // and forwarded.
                    var (found, dto) = RewardTemplateDTOWrapper.Resolve(strValue);
                    if (found)
                    {
                        RewardTemplateDTOWrapper rewardTemplateDtoWrapper = new RewardTemplateDTOWrapper(dto);

                        String sbody = Newtonsoft.Json.JsonConvert.SerializeObject(rewardTemplateDtoWrapper);

                        if (!string.IsNullOrEmpty(sbody))
                        {
                            byte[] content = System.Text.Encoding.UTF8.GetBytes(sbody);
                            context.Request.Body = new MemoryStream(content);
                            // ContentLength is reset to the byte count of the new body because the
                            // original value describes the old text.
                            context.Request.ContentLength = content.Length;
                            await next(context);
                            return;
                        }
                        return;

                    }
                }
                catch (Exception) when (context.Request.Body == requestBody)
                {

                }

                try
                {

                    {
                        // JToken.Parse throws on text that is not JSON. The filter below catches
                        // that exception, so the request falls through with its original stream.
                        if (JToken.Parse(strValue) is { } body)
                        {
                            // The checks run in a fixed order and the first type whose ToObject
                            // returns non-null wins. A later type is reached only when every
                            // earlier conversion returned null.
                            if ((CreateDiscountTemplateRequestDto)body.ToObject(typeof(CreateDiscountTemplateRequestDto)) is { } createDiscountTemplateRequest)
                            {
                                // The forwarded body is the DTO's own serialization, not the
                                // original text.
                                String sbody = Newtonsoft.Json.JsonConvert.SerializeObject(createDiscountTemplateRequest);

                                if (!string.IsNullOrEmpty(sbody))
                                {
                                    byte[] content = System.Text.Encoding.UTF8.GetBytes(sbody);
                                    context.Request.Body = new MemoryStream(content);
                                    context.Request.ContentLength = content.Length;
                                    await next(context);
                                    return;
                                }
                            }
                            if ((UpdateDiscountTemplateRequestDto)body.ToObject(typeof(UpdateDiscountTemplateRequestDto)) is { } updateDiscountTemplateRequest)
                            {
                                String sbody = Newtonsoft.Json.JsonConvert.SerializeObject(updateDiscountTemplateRequest);

                                if (!string.IsNullOrEmpty(sbody))
                                {
                                    byte[] content = System.Text.Encoding.UTF8.GetBytes(sbody);
                                    context.Request.Body = new MemoryStream(content);
                                    context.Request.ContentLength = content.Length;
                                    await next(context);
                                    return;
                                }
                            }
                            if ((BirthdayTemplateDetailsDto)body.ToObject(typeof(BirthdayTemplateDetailsDto)) is { } birthday)
                            {
                                String sbody = Newtonsoft.Json.JsonConvert.SerializeObject(birthday);

                                if (!string.IsNullOrEmpty(sbody))
                                {
                                    byte[] content = System.Text.Encoding.UTF8.GetBytes(sbody);
                                    context.Request.Body = new MemoryStream(content);
                                    context.Request.ContentLength = content.Length;
                                    await next(context);
                                    return;
                                }
                            }
                            if ((ActivateAchievementTemplateDetailsDto)body.ToObject(typeof(ActivateAchievementTemplateDetailsDto)) is { } activateAchievementTemplateDetailsDto)
                            {
                                String sbody = Newtonsoft.Json.JsonConvert.SerializeObject(activateAchievementTemplateDetailsDto);

                                if (!string.IsNullOrEmpty(sbody))
                                {
                                    byte[] content = System.Text.Encoding.UTF8.GetBytes(sbody);
                                    context.Request.Body = new MemoryStream(content);
                                    context.Request.ContentLength = content.Length;
                                    await next(context);
                                    return;
                                }
                            }

                            else
                            {
                                // This branch belongs only to the achievement-activation check.
                                // When that conversion returns null, the original text is
                                // forwarded as a fresh stream.
                                byte[] content = System.Text.Encoding.UTF8.GetBytes(strValue);
                                context.Request.Body = new MemoryStream(content);
                                context.Request.ContentLength = content.Length;
                                await next(context);
                                return;
                            }
                        }
                    }
                }
                catch (Exception) when (context.Request.Body == requestBody)
                {

                }

                // Reached when parsing or conversion threw before any swap, or when no branch
                // forwarded the request. The original stream is rewound so the next middleware
                // reads the body from the start.
                requestBody.Position = 0;
            }

            // Empty bodies and the fall-through case both end here, still using the original
            // stream.
            await next(context);
        }

        //This method returns body after the first match
        private string GetTokenValue(JToken bodyToken)
        {
            if (bodyToken is JProperty property)
            {
                return property.Value.ToString();
            }

            return bodyToken.First?.ToString();
        }
    }
}
