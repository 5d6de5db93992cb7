/*
 * Holds an immutable, named set of RDP security options: whether CredSSP is enabled, whether the
 * security layer is negotiated, and an authentication level kept as a raw integer.
 */
namespace RdpScreenWall
{
    internal struct SecurityProfile
    {
        public readonly string Name;
        public readonly bool EnableCredSspSupport;
        public readonly bool NegotiateSecurityLayer;
        public readonly int AuthenticationLevel;

        public SecurityProfile(
            string name,
            bool enableCredSspSupport,
            bool negotiateSecurityLayer,
            int authenticationLevel)
        {
            Name = name;
            EnableCredSspSupport = enableCredSspSupport;
            NegotiateSecurityLayer = negotiateSecurityLayer;
            AuthenticationLevel = authenticationLevel;
        }
    }
}
