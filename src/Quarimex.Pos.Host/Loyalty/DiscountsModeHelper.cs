/*
 * Maps the discounts mode of a request onto the loyalty engine's context builder. The result
 * depends on whether the order is marked as needing recalculation and whether the request asks for
 * manual repricing of items.
 */
using Quarimex.Pos.Contracts.Data;
using Quarimex.Pos.Domain.BO;
using LoyaltyProgramEngine.Common;
using LoyaltyProgramEngine.Context;

namespace Quarimex.Pos.Host.Loyalty
{
    internal static class DiscountsModeHelper
    {
        public static void SetBuilderDiscountsMode(PosOrder order, Contracts.Data.DiscountsMode requestDiscountsMode, LoyaltyEngineContextBuilder builder)
        {
            // When recalculation is needed, a manual reprice clears PreserveOnRepricing, and
            // without one ManualActionsAllowed is added instead. Only a single flag is set or
            // cleared each time, so the other builder flags are kept.
            if (order.DiscountsMode == Domain.BO.DiscountsMode.RecalculationNeeded)
            {
                if (requestDiscountsMode.HasFlag(Contracts.Data.DiscountsMode.ManualRepriceItems))
                {
                    builder.DiscountsMode &= ~LoyaltyProgramEngine.Context.DiscountsMode.PreserveOnRepricing;
                }
                else
                {
                    builder.DiscountsMode |= LoyaltyProgramEngine.Context.DiscountsMode.ManualActionsAllowed;
                }
            }
            else
            {
                // When no recalculation is needed, a manual reprice sets PreserveOnRepricing;
                // otherwise the builder is left as it was.
                if (requestDiscountsMode.HasFlag(Contracts.Data.DiscountsMode.ManualRepriceItems))
                {
                    builder.DiscountsMode |= LoyaltyProgramEngine.Context.DiscountsMode.PreserveOnRepricing;
                }
            }
        }
    }
}
