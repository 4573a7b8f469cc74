/*
 * Publishes the same guest actions under api/v2/guests, where [Authorize] requires an
 * authenticated caller for each.
 */
using midaRex.Pos.Common.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Quarimex.Pos.Host.Web.Controllers
{
    [Route("api/v2/guests/[action]")]
    [ApiController]
    [Authorize]
    public class QuarimexPosGuestsV2Controller : BaseQuarimexPosGuestsController
    {
        public QuarimexPosGuestsV2Controller(IQuarimexGuestService service) : base(service)
        {
        }
    }
}
