/*
 * Authenticates WCF HTTP requests by the "AccessToken" header, and also acts as the endpoint
 * behavior that installs itself. When WCF applies the behavior, ApplyDispatchBehavior gets the
 * token service from the service locator and adds a new inspector holding it to the dispatch
 * runtime. Requests whose path ends with "/getAccessToken" skip the token check and only record
 * the caller's address and user agent in ThreadLocalCollection. Every other request must carry a
 * token that decrypts to an ITerminalAccessToken, or an Unauthorized ApiException is thrown. The
 * returned object becomes the correlation state given to BeforeSendReply, which does nothing with
 * it.
 */
using System;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using Quarimex.Pos.Domain.BO;
using iikoBiz.Common.Services;
using iikoBiz.Auth.Security;
using jalneLio.Common.Exceptions;
using jalneLio.Common.Logging;

namespace Quarimex.Pos.Host
{
    public class ApiAuthorizationInspector : IDispatchMessageInspector, IEndpointBehavior
    {
        private readonly IAccessTokenService<IAccessTokenData, IAccessToken> apiAccessTokenService;

        public ApiAuthorizationInspector(IAccessTokenService<IAccessTokenData, IAccessToken> apiAccessTokenService) => this.apiAccessTokenService = apiAccessTokenService;

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            // Casts the HTTP request property, so this code expects an HTTP transport; both
            // branches below read headers from it.
            HttpRequestMessageProperty httpRequestMessage = (HttpRequestMessageProperty)request.Properties[HttpRequestMessageProperty.Name];
            // EndsWith matches under any prefix, so both "/getAccessToken" and
            // "/api/getAccessToken" bypass the token check.
            if (request.Headers.To.AbsolutePath.EndsWith("/getAccessToken"))
            {
                // Without a RemoteEndpointMessageProperty, "undefined" is stored as the client
                // address.
                string clientAddress = (request.Properties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty)?.Address ??
                                       "undefined";
                string agent = httpRequestMessage.Headers[HttpRequestHeader.UserAgent];
                ThreadLocalCollection.SetIfHasValue(ThreadLocalCollection.ClientAddressPropertyName, clientAddress);
                ThreadLocalCollection.SetIfHasValue(ThreadLocalCollection.ClientUserAgentPropertyName, agent);
                // The empty string returned here becomes the correlation state for this
                // unauthenticated call.
                return string.Empty;
            }

            string accessToken = httpRequestMessage.Headers["AccessToken"];
            // The as-cast turns a token of another kind into null, so it is rejected just like a
            // token that fails the check.
            ITerminalAccessToken? token = apiAccessTokenService.DecryptAndCheck(accessToken) as ITerminalAccessToken;
            if (token == null)
                throw new ApiException("Wrong access token", HttpStatusCode.Unauthorized);
            // Each authorized request gets a fresh correlation id, and then the terminal id from
            // the token is stored for the rest of the call.
            jalneLio.Common.Logging.ThroughCorrelationId.SetCorrelationId(Guid.NewGuid());
            ThreadLocalCollection.SetValue(ThreadLocalCollection.TerminalIdPropertyName, token.TerminalId);
            return accessToken;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            var apiTokenService = CommonServiceLocator.ServiceLocator.Current
                .GetInstance<IAccessTokenService<IAccessTokenData, IAccessToken>>();
            endpointDispatcher.DispatchRuntime.MessageInspectors.Add(new ApiAuthorizationInspector(apiTokenService));
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }
    }

    public sealed class ApiAuthorizationHandlingElement : BehaviorExtensionElement
    {
        /// <summary>
        /// The config-created instance has no token service; it only serves as the behavior, and
        /// its ApplyDispatchBehavior registers a separate inspector that does have one.
        /// </summary>
        protected override object CreateBehavior() => new ApiAuthorizationInspector(null);
        public override Type BehaviorType => typeof(ApiAuthorizationInspector);
    }
}
