/*
 * The installer's version as a constant, compiled into each caller.
 */
namespace BrilaLix.renviNo.Common
{
    public static class ClientVersion
    {
        public const string VERSION = "4.2.0.1001";
    }
}
