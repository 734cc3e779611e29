// Stand-in for the SharePoint host: only the SPSecurity member that the web part calls.
// Outside SharePoint there is no farm account to switch to, so the code runs as the current user.
namespace Microsoft.SharePoint
{
    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            // Real SharePoint runs this delegate under the application pool identity instead.
            secureCode();
        }
    }
}
