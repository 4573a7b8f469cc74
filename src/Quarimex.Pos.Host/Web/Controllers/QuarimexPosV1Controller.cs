/*
 * Publishes every POS action under api/v1 with [AllowAnonymous]. It adds no behavior, and its
 * constructor only forwards its services to the base class, which keeps them.
 */
using Quarimex.Pos.Contracts;
using midaRex.Pos.Common.Services;
using midaRex.Pos.Synchronization.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Quarimex.Pos.Host.Web.Controllers
{
    [Route("api/v1/[action]")]
    [ApiController]
    [AllowAnonymous]
    public class QuarimexPosV1Controller : BaseQuarimexPosController
    {
        protected readonly UniformSynchronizeService syncService;

        public QuarimexPosV1Controller(UniformSynchronizeService syncService, IQuarimexPosService service, IProgramsService programsService) : base(syncService, service, programsService)
        {
        }
    }
}
