// Stand-ins for the maker's JWT library: endpoint behaviours for mutual authentication. The
// creation behaviour adds an HS256 token, signed with CertificateCrypto.getKey(), to each outgoing
// call as an "Authorization: Bearer" HTTP header; the validation behaviour refuses an incoming call
// without a valid token with a fault.
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Text;
using Microsoft.IdentityModel.Tokens;

namespace Calbevex.BELVIZA.Utilities.JWT
{
    public class JwtCreationEndpointBehavior : IEndpointBehavior, IClientMessageInspector
    {
        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            clientRuntime.MessageInspectors.Add(this);
        }

        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            object property;
            if (!request.Properties.TryGetValue(HttpRequestMessageProperty.Name, out property))
            {
                property = new HttpRequestMessageProperty();
                request.Properties.Add(HttpRequestMessageProperty.Name, property);
            }
            var descriptor = new SecurityTokenDescriptor
            {
                Expires = DateTime.UtcNow.AddMinutes(5),
                SigningCredentials = new SigningCredentials(JwtKey.Create(), SecurityAlgorithms.HmacSha256)
            };
            ((HttpRequestMessageProperty)property).Headers[HttpRequestHeader.Authorization] = "Bearer " + new JwtSecurityTokenHandler().CreateEncodedJwt(descriptor);
            return null;
        }

        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }

    public class JwtValidationEndpointBehavior : IEndpointBehavior, IDispatchMessageInspector
    {
        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            endpointDispatcher.DispatchRuntime.MessageInspectors.Add(this);
        }

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            try
            {
                var header = ((HttpRequestMessageProperty)request.Properties[HttpRequestMessageProperty.Name]).Headers[HttpRequestHeader.Authorization];
                var parameters = new TokenValidationParameters { ValidateIssuer = false, ValidateAudience = false, IssuerSigningKey = JwtKey.Create() };
                SecurityToken token;
                new JwtSecurityTokenHandler().ValidateToken(header.Substring("Bearer ".Length), parameters, out token);
            }
            catch (Exception)
            {
                throw new FaultException("Unauthorized: the call carries no valid token.");
            }
            return null;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }

    internal static class JwtKey
    {
        public static SymmetricSecurityKey Create()
        {
            return new SymmetricSecurityKey(Encoding.UTF8.GetBytes(CertificateCrypto.getKey()));
        }
    }
}
