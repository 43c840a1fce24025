// Stand-in for WSE 3.0's (Microsoft.Web.Services3) PasswordOption: the one member the code calls.
namespace Microsoft.Web.Services3.Security.Tokens
{
    public enum PasswordOption
    {
        SendPlainText
    }
}
