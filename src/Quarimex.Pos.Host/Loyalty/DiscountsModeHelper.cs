using Quarimex.Pos.Contracts.Data;
using Quarimex.Pos.Domain.BO;
using LoyaltyProgramEngine.Common;
using LoyaltyProgramEngine.Context;

namespace Quarimex.Pos.Host.Loyalty
{
    internal static class DiscountsModeHelper
    {
        public static void SetBuilderDiscountsMode(PosOrder buildOrder, Contracts.Data.DiscountsMode postUpdateDiscounts, LoyaltyEngineContextBuilder builder)
        {
            if (buildOrder.DiscountsMode == Domain.BO.DiscountsMode.RecalculationNeeded)
            {
                if (postUpdateDiscounts.HasFlag(Contracts.Data.DiscountsMode.ManualRepriceItems))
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
                if (postUpdateDiscounts.HasFlag(Contracts.Data.DiscountsMode.ManualRepriceItems))
                {
                    builder.DiscountsMode |= LoyaltyProgramEngine.Context.DiscountsMode.PreserveOnRepricing;
                }
            }
        }
    }
}
