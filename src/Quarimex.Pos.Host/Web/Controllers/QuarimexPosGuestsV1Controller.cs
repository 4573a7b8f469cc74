/*
 * Publishes the guest actions under api/v1/guests with [AllowAnonymous], so none of them require
 * an authenticated caller.
 */
using midaRex.Pos.Common.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Quarimex.Pos.Host.Web.Controllers
{
    [Route("api/v1/guests/[action]")]
    [ApiController]
    [AllowAnonymous]
    public class QuarimexPosGuestsV1Controller : BaseQuarimexPosGuestsController
    {
        public QuarimexPosGuestsV1Controller(IQuarimexGuestService service) : base(service)
        {
        }
    }
}
