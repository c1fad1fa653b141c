// Stand-in for ChannelFactoryOperations.CreateChannelWithIssuedToken of the .NET Framework's
// System.ServiceModel, which Mono's System.ServiceModel lacks. Mono's WCF cannot carry the issued
// token, so this plain stand-in creates the channel for the address alone.
using System.IdentityModel.Tokens;

namespace System.ServiceModel
{
    internal static class ChannelFactoryOperations
    {
        public static TChannel CreateChannelWithIssuedToken<TChannel>(this ChannelFactory<TChannel> factory,
            SecurityToken issuedToken, EndpointAddress address)
        {
            return factory.CreateChannel(address);
        }
    }
}
