/*
 * Offers one check, pingApi, which returns true without contacting anything.
 */
using System;

namespace certman_service
{
    class CmMonitor
    {
        public Boolean pingApi()
        {
            return true;
        }

        public CmMonitor() { }

    }
}
