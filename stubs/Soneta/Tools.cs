// Stand-in for enova365 (Soneta.Tools): enova365.Mailer only imports the namespace.
namespace Soneta.Tools
{
    static class Namespace { }
}
