/*
 * Holds the application's major version number, fixed at construction and exposed read-only.
 */
namespace SyroRex
{
    class GlobalConfig
    {
        int appVersionMajor;

        public GlobalConfig(int appVersionMajor)
        {
            this.appVersionMajor = appVersionMajor;
        }

        public int AppVersionMajor
        {
            get { return appVersionMajor; }
        }
    }
}
